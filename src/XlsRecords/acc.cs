namespace XlsRecords
{
	/// <summary>
	/// MSODRAWINGGROUP record: the drawing group data shared by the drawings of the workbook.
	/// </summary>
	internal class acc : BiffRecord2
	{
		internal acc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
