namespace XlsRecords
{
	/// <summary>
	/// BOUNDSHEET record: where a sheet starts in the stream, its visibility and type, and its name.
	/// </summary>
	internal class SheetInfo : BiffRecord2
	{
		internal string SheetName;
		/// <summary>The name the VBA code knows the sheet by.</summary>
		internal string CodeName;

		internal SheetInfo(int aId, byte[] aData) : base(aId, aData)
		{
			BiffRecord2 rec = this;
			// The name follows the 4-byte stream position and the 2-byte option flags.
			int pos = 6;
			SheetName = new XlsString(ScopeKind.String8Bit, ref rec, ref pos).Text;
		}

		/// <summary>
		/// A new sheet holds only the 6 fixed bytes in its data; the name is kept in SheetName and
		/// added when the record is written.
		/// </summary>
		internal SheetInfo(long offset, int optionFlags, string name) : base(0x85, new byte[6])
		{
			ByteBufferHelper.WriteUInt32(fData, 0, offset);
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

		internal override int GetDataSize()
		{
			// The size is rebuilt from the current name, so renaming the sheet changes the size of
			// the record.
			return 6 + new XlsString(ScopeKind.String8Bit, SheetName, null, false).GetByteCount();
		}

		/// <summary>Writes the record with the sheet's name as it is now; the sheet's position is never encrypted.</summary>
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			byte[] data = new byte[GetDataSize()];
			System.Array.Copy(fData, data, 6);
			new XlsString(ScopeKind.String8Bit, SheetName, null, false).WriteTo(data, 6);
			writer.WriteKeyedPair((ushort)Id, (ushort)data.Length);
			writer.WriteRaw(data, 4);
			writer.Write(data, 4, data.Length - 4);
		}

		internal void SetOptionFlags(long value)
		{
			SetWord(4, (int)value);
		}

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetSheetStore().AddSheet(this);
		}

		internal byte GetOptionByte()
		{
			// The low byte of the option flags word at offset 4.
			return fData[4];
		}

		internal void SetOptionByte(byte value)
		{
			fData[4] = value;
		}
	}
}
