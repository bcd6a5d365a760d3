namespace XlsRecords
{
	/// <summary>
	/// HEADERFOOTER record: the first page and even page headers and footers of a sheet.
	/// </summary>
	internal class akq : BiffRecord2
	{
		internal akq(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
