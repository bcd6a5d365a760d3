namespace XlsRecords
{
	/// <summary>
	/// A record whose data is one boolean in a word (1 for true).
	/// </summary>
	internal class BoolRecord : WordValueRecord
	{
		internal BoolRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal static void Write(IBinaryWriter writer, int recordId, bool value)
		{
			// True is stored as 1, false as 0.
			WriteValue(writer, recordId, value ? 1 : 0);
		}

		internal static int GetSize()
		{
			return GetFixedSize();
		}
	}
}
