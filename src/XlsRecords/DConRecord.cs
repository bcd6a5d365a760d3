namespace XlsRecords
{
	/// <summary>
	/// DCON record: the data consolidation settings of a sheet.
	/// </summary>
	internal class DConRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DConRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
