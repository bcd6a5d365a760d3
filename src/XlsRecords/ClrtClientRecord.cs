namespace XlsRecords
{
	/// <summary>
	/// CLRTCLIENT record: the colors of a chart.
	/// </summary>
	internal class ClrtClientRecord : BiffRecord2
	{
		/// <summary>
		/// Adds no fields or parsing of its own; the record data is kept by the base as read.
		/// </summary>
		internal ClrtClientRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
