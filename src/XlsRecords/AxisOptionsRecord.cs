namespace XlsRecords
{
	/// <summary>
	/// PLOTAREA record: the frame after it is the plot area of the chart. It has no data.
	/// </summary>
	internal static class AxisOptionsRecord
	{
		private const int RecordId = 0x1035;

		internal static void Write(IBinaryWriter writer)
		{
			writer.WriteKeyedPair(RecordId, 0);
		}

		internal static int GetSize()
		{
			return 4;
		}
	}
}
