namespace XlsRecords
{
	/// <summary>
	/// SIINDEX record: the kind of the data of the series that follow (1 values, 2 categories, 3 bubble sizes).
	/// </summary>
	internal class SeriesIndexRecord : BiffRecord2
	{
		private const int RecordId = 0x1065;

		internal SeriesIndexRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, int seriesIndex)
		{
			writer.WriteKeyedPair(RecordId, 2);
			writer.WriteUInt16((ushort)seriesIndex);
		}
	}
}
