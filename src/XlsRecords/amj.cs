namespace XlsRecords
{
	/// <summary>
	/// LPR record: the sheet was printed with LOTUS print settings.
	/// </summary>
	internal class amj : BiffRecord2
	{
		internal amj(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
