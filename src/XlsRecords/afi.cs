namespace XlsRecords
{
	/// <summary>
	/// OBNOMACROS record: the workbook has no macros for its objects.
	/// </summary>
	internal class afi : BiffRecord2
	{
		internal afi(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
