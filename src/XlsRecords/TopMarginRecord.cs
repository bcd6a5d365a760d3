namespace XlsRecords
{
	/// <summary>
	/// TOPMARGIN record: the top page margin, in inches.
	/// </summary>
	internal class TopMarginRecord : MarginRecord
	{
		private const int RecordId = 0x0028;

		internal TopMarginRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, double margin)
		{
			Write(writer, RecordId, margin);
		}
	}
}
