namespace XlsRecords
{
	/// <summary>
	/// USERBVIEW record: the workbook settings of a custom view.
	/// </summary>
	internal class UserBViewRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal UserBViewRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
