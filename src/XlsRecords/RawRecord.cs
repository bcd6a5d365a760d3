/*
 * Keeps a record's id and bytes without interpreting them.
 */
namespace XlsRecords
{
	internal class RawRecord : BiffRecord2
	{
		internal RawRecord(int recordId, byte[] data) : base(recordId, data)
		{
		}
	}
}
