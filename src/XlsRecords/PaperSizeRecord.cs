namespace XlsRecords
{
	/// <summary>
	/// PRINTSIZE record: the size a sheet view prints at. A size that is not set is not written.
	/// </summary>
	internal static class PaperSizeRecord
	{
		private const int RecordId = 0x0033;

		internal static void Write(IBinaryWriter writer, ShapeType size)
		{
			if (size == ShapeType.NotSet) return;
			writer.WriteKeyedPair(RecordId, 2);
			writer.WriteUInt16((ushort)size);
		}

		internal static int GetSize(ShapeType size)
		{
			if (size == ShapeType.NotSet) return 0;
			return 4 + 2;
		}
	}
}
