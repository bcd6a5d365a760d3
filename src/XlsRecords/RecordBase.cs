namespace XlsRecords
{
	/// <summary>
	/// A record read with its id and data, or the values a reader builds up with no record of their own.
	/// </summary>
	internal class RecordBase : BiffRecord2
	{
		internal RecordBase()
			: base(0, null)
		{
		}

		internal RecordBase(int id, byte[] data)
			: base(id, data)
		{
		}
	}
}
