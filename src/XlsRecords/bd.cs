namespace XlsRecords
{
	/// <summary>
	/// HLINKTOOLTIP record: the tooltip of the hyperlink (HLINK record) before it.
	/// </summary>
	internal class bd : BiffRecord2
	{
		internal bd(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static BiffRecord dnv(int aId, byte[] aData)
		{
			return new bd(aId, aData);
		}
	}
}
