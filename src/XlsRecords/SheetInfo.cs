namespace XlsRecords
{
	/// <summary>
	/// BOUNDSHEET record: where a sheet starts in the stream, its visibility and type, and its name.
	/// </summary>
	internal class SheetInfo : BiffRecord2
	{
		internal string SheetName;

		internal SheetInfo(int aId, byte[] aData) : base(aId, aData)
		{
			BiffRecord2 rec = this;
			int pos = 6;
			SheetName = new XlsString(ScopeKind.String8Bit, ref rec, ref pos).Text;
		}

		internal SheetInfo(long offset, int optionFlags, string name) : base(0x85, new byte[6])
		{
			ByteBufferHelper.WriteUInt32(enc, 0, offset);
			SetWord(4, optionFlags);
			SheetName = name;
		}

		/// <summary>Where the sheet's BOF record is in the workbook stream.</summary>
		internal long GetStreamPosition()
		{
			return GetCardinal(0);
		}

		internal int OptionFlags
		{
			get { return GetWord(4); }
		}

		internal byte GetOptionByte()
		{
			return enc[4];
		}

		internal void SetOptionByte(byte value)
		{
			enc[4] = value;
		}
	}
}
