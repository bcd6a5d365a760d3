namespace XlsRecords
{
	/// <summary>
	/// DCONN record: a data connection of the workbook.
	/// </summary>
	internal class DConnRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal DConnRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
