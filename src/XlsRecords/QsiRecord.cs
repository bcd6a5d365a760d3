namespace XlsRecords
{
	/// <summary>
	/// QSI record: the settings of a query table.
	/// </summary>
	internal class QsiRecord : BiffRecord2
	{
		/// <summary>
		/// Declares nothing beyond the constructor; all behavior comes from BiffRecord2.
		/// </summary>
		internal QsiRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
