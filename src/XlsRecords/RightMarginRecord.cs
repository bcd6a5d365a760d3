namespace XlsRecords
{
	/// <summary>
	/// RIGHTMARGIN record: the right page margin, in inches.
	/// </summary>
	internal class RightMarginRecord : MarginRecord
	{
		private const int RecordId = 0x0027;

		internal RightMarginRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, double margin)
		{
			Write(writer, RecordId, margin);
		}
	}
}
