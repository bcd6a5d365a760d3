namespace XlsRecords
{
	/// <summary>
	/// DCONBIN record: a built-in named source range of a data consolidation.
	/// </summary>
	internal class DConBinRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DConBinRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
