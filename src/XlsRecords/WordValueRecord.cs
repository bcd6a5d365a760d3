namespace XlsRecords
{
	/// <summary>
	/// A record whose data is one 16 bit value: a workbook option or a print setting.
	/// </summary>
	internal class WordValueRecord : BiffRecord2
	{
		internal WordValueRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		internal WordValueRecord(int aId, int value) : base(aId, new byte[2])
		{
			SetWord(0, value);
		}

		/// <summary>Size of such a record as written: header and the value.</summary>
		internal static int GetFixedSize()
		{
			// 4 header bytes (id and length) and the 2 byte value.
			return 6;
		}

		protected bool GetFlag()
		{
			// Any nonzero value reads as true.
			return GetWord(0) != 0;
		}

		protected void SetFlag(bool value)
		{
			SetWord(0, value ? 1 : 0);
		}

		/// <summary>Writes the record with its value.</summary>
		protected static void WriteValue(IBinaryWriter writer, int id, int value)
		{
			writer.WriteKeyedPair((ushort)id, 2);
			writer.WriteUInt16((ushort)value);
		}
	}
}
