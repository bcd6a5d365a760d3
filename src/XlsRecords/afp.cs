namespace XlsRecords
{
	/// <summary>
	/// LEL record: a formula that refers to a deleted defined name.
	/// </summary>
	internal class afp : BiffRecord2
	{
		internal afp(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
