namespace XlsRecords
{
	/// <summary>
	/// PHONETICINFO record: the phonetic settings of a sheet.
	/// </summary>
	internal class amu : BiffRecord2
	{
		internal amu(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
