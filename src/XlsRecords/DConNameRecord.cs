namespace XlsRecords
{
	/// <summary>
	/// DCONNAME record: a named source range of a data consolidation.
	/// </summary>
	internal class DConNameRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DConNameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
