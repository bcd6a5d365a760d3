namespace XlsRecords
{
	/// <summary>
	/// PRINTGRIDLINES record: the gridlines of the sheet are printed.
	/// </summary>
	internal class aks : BiffRecord2
	{
		internal aks(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
