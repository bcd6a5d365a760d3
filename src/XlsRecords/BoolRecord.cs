namespace XlsRecords
{
	/// <summary>
	/// A record whose data is one boolean in a word (1 for true).
	/// </summary>
	internal class BoolRecord : BiffRecord2
	{
		internal BoolRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, int recordId, bool value)
		{
			writer.WriteKeyedPair((ushort)recordId, 2);
			writer.WriteUInt16((ushort)(value ? 1 : 0));
		}

		internal static int GetSize()
		{
			return 4 + 2;
		}
	}
}
