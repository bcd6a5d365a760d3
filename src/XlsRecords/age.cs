namespace XlsRecords
{
	/// <summary>
	/// SHEETEXT record: the extended sheet properties (tab color).
	/// </summary>
	internal class age : BiffRecord2
	{
		internal age(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
