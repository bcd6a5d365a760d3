namespace XlsRecords
{
	/// <summary>
	/// EXCEL9FILE record: the file was saved by Excel 2000 or later.
	/// </summary>
	internal class afj : BiffRecord2
	{
		internal afj(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
