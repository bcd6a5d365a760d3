namespace XlsRecords
{
	/// <summary>
	/// PHONETICINFO record: the phonetic settings of a sheet.
	/// </summary>
	internal class PhoneticInfoRecord : BiffRecord2
	{
		/// <summary>
		/// Kept as raw bytes; this class adds no parsing or behavior.
		/// </summary>
		internal PhoneticInfoRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
