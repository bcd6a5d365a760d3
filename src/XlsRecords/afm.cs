namespace XlsRecords
{
	/// <summary>
	/// OLESIZE record: the visible range of a workbook embedded as an OLE object.
	/// </summary>
	internal class afm : BiffRecord2
	{
		internal afm(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
