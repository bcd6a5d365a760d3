namespace XlsRecords
{
	/// <summary>
	/// CRTMLFRT record: the Excel 2007 chart properties as XML.
	/// </summary>
	internal class CrtMlFrtRecord : BiffRecord2
	{
		/// <summary>
		/// The id and data go unchanged to the base record, with no parsing added here.
		/// </summary>
		internal CrtMlFrtRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
