namespace XlsRecords
{
	/// <summary>
	/// DCONREF record: a source range of a data consolidation.
	/// </summary>
	internal class DConRefRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DConRefRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
