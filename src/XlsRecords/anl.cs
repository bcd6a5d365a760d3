namespace XlsRecords
{
	/// <summary>
	/// UNITS record: the units of a chart (always 0).
	/// </summary>
	internal class anl : BiffRecord2
	{
		internal anl(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
