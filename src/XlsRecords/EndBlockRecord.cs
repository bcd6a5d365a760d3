namespace XlsRecords
{
	/// <summary>
	/// USERSVIEWEND record: ends the custom view of a sheet; its word is always 1.
	/// </summary>
	internal class EndBlockRecord : BiffRecord2
	{
		private const int RecordId = 0x01AB;

		internal EndBlockRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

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
