namespace XlsRecords
{
	/// <summary>
	/// BOTTOMMARGIN record: the bottom page margin, in inches.
	/// </summary>
	internal class BottomMarginRecord : MarginRecord
	{
		private const int RecordId = 0x0029;

		internal BottomMarginRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, double margin)
		{
			Write(writer, RecordId, margin);
		}
	}
}
