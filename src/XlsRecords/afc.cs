namespace XlsRecords
{
	/// <summary>
	/// INTERFACEHDR record: starts the user interface records of the workbook.
	/// </summary>
	internal class afc : BiffRecord2
	{
		internal afc(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
