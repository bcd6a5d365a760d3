namespace XlsRecords
{
	/// <summary>
	/// PRINTSIZE record of a custom view: how a chart is sized on the printed page. A size that is not set is not written.
	/// </summary>
	internal class PaperSizeRecord : BiffRecord2
	{
		private const int RecordId = 0x0033;

		internal PaperSizeRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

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
