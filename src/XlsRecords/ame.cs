namespace XlsRecords
{
	/// <summary>
	/// CALCCOUNT record: the maximum number of iterations of a calculation.
	/// </summary>
	internal class ame : BiffRecord2
	{
		internal ame(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
