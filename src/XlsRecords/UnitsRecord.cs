namespace XlsRecords
{
	/// <summary>
	/// UNITS record: the units of a chart (always 0).
	/// </summary>
	internal class UnitsRecord : BiffRecord2
	{
		/// <summary>
		/// The data is kept as read, and this class parses none of it.
		/// </summary>
		internal UnitsRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
