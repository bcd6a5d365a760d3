namespace XlsRecords
{
	/// <summary>
	/// LEFTMARGIN record: the left page margin, in inches.
	/// </summary>
	internal class LeftMarginRecord : MarginRecord
	{
		private const int RecordId = 0x0026;

		internal LeftMarginRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, double margin)
		{
			Write(writer, RecordId, margin);
		}
	}
}
