namespace XlsRecords
{
	/// <summary>
	/// SORTDATA record: the sort settings of a range.
	/// </summary>
	internal class amp : BiffRecord2
	{
		internal amp(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
