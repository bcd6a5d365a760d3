namespace XlsRecords
{
	/// <summary>
	/// LPR record: the sheet was printed with LOTUS print settings.
	/// </summary>
	internal class LprRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal LprRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
