namespace XlsRecords
{
	/// <summary>
	/// MDTINFO, MDXSTR, MDXTUPLE, MDXSET, MDXPROP, MDXKPI and MDB records: the OLAP metadata of the workbook.
	/// </summary>
	internal class afu : BiffRecord2
	{
		internal afu(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
