namespace XlsRecords
{
	/// <summary>
	/// PRINTHEADERS record: the row and column headings of the sheet are printed.
	/// </summary>
	internal class alb : BiffRecord2
	{
		internal alb(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
