namespace XlsRecords
{
	/// <summary>
	/// GRIDSET record: the gridline print option was changed by the user.
	/// </summary>
	internal class GridSetRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read; this class parses nothing.
		/// </summary>
		internal GridSetRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
