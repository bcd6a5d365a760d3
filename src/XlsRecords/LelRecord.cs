namespace XlsRecords
{
	/// <summary>
	/// LEL record: a formula that refers to a deleted defined name.
	/// </summary>
	internal class LelRecord : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal LelRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
