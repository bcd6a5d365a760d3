namespace XlsRecords
{
	/// <summary>
	/// CONDFMT record: the cell ranges of a conditional format.
	/// </summary>
	internal class CondFmtRecord : BiffRecord2
	{
		/// <summary>
		/// Adds nothing to BiffRecord2; it only gives the record its own type.
		/// </summary>
		internal CondFmtRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
