namespace XlsRecords
{
	/// <summary>
	/// DCONN record: a data connection of the workbook.
	/// </summary>
	internal class afx : BiffRecord2
	{
		internal afx(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
