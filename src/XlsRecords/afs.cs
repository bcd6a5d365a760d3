namespace XlsRecords
{
	/// <summary>
	/// RECIPNAME record: a recipient of the routing slip.
	/// </summary>
	internal class afs : BiffRecord2
	{
		internal afs(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
