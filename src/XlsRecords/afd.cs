namespace XlsRecords
{
	/// <summary>
	/// INTERFACEEND record: ends the user interface records of the workbook.
	/// </summary>
	internal class afd : BiffRecord2
	{
		internal afd(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
