namespace XlsRecords
{
	/// <summary>
	/// REFMODE record: the workbook shows A1 or R1C1 references.
	/// </summary>
	internal class amb : BiffRecord2
	{
		internal amb(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
