namespace XlsRecords
{
	/// <summary>
	/// DVAL record: the data validation settings of a sheet.
	/// </summary>
	internal class DValRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DValRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
