namespace XlsRecords
{
	/// <summary>
	/// VCENTER record: the sheet is centered vertically on the page.
	/// </summary>
	internal class ald : BiffRecord2
	{
		internal ald(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
