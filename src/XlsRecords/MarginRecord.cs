namespace XlsRecords
{
	/// <summary>
	/// A page margin record: the margin in inches as a double. A negative margin is not set, and is not written.
	/// </summary>
	internal class MarginRecord : BiffRecord2
	{
		internal MarginRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, int recordId, double margin)
		{
			if (margin < 0) return;
			writer.WriteKeyedPair((ushort)recordId, 8);
			writer.Write(System.BitConverter.GetBytes(margin), 8);
		}

		internal static int GetSize(double margin)
		{
			if (margin < 0) return 0;
			return 4 + 8;
		}
	}
}
