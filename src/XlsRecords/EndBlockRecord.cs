namespace XlsRecords
{
	/// <summary>
	/// USERSVIEWEND record: ends the custom view of a sheet; its word is always 1.
	/// </summary>
	internal static class EndBlockRecord
	{
		private const int RecordId = 0x01AB;

		internal static void Write(IBinaryWriter writer)
		{
			writer.WriteKeyedPair(RecordId, 2);
			writer.WriteUInt16(1);
		}

		internal static int GetSize()
		{
			return 4 + 2;
		}
	}
}
