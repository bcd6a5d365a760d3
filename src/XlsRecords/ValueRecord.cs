/*
 * Base for records that carry one 16-bit value from the first two data bytes, or 0 when the data
 * is null or shorter than 2.
 */
namespace XlsRecords
{
	internal abstract class ValueRecord : SimpleRecord
	{
		protected int ShortValue;
		internal ValueRecord(byte[] data)
		{
			if (data != null && data.Length >= 2)
			{
				this.ShortValue = ByteBufferHelper.ReadUInt16(data, 0);
			}
		}
		internal static int GetDataLength()
		{
			return 6;
		}
	}
}
