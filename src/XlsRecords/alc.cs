namespace XlsRecords
{
	/// <summary>
	/// HCENTER record: the sheet is centered horizontally on the page.
	/// </summary>
	internal class alc : BiffRecord2
	{
		internal alc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
