namespace XlsRecords
{
	/// <summary>
	/// CRERR record: an error of a chart data range.
	/// </summary>
	internal class CrErrRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal CrErrRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
