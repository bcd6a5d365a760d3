namespace XlsRecords
{
	/// <summary>
	/// LIST12 record: the style, block and display name of a table.
	/// </summary>
	internal class List12Record : BiffRecord2
	{
		/// <summary>
		/// Passes id and data to BiffRecord2 and adds no fields.
		/// </summary>
		internal List12Record(int aId, byte[] aData) : base(aId, aData)
		{
		}
	}
}
