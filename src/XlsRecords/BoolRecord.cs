namespace XlsRecords
{
	/// <summary>
	/// A record whose data is one boolean in a word (1 for true).
	/// </summary>
	internal class BoolRecord
	{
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
