namespace XlsRecords
{
	/// <summary>
	/// DOCROUTE record: the routing slip of the workbook.
	/// </summary>
	internal class DocRouteRecord : BiffRecord2
	{
		internal DocRouteRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
