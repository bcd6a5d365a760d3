using System;

namespace XlsRecords
{
	/// <summary>
	/// An EXTERNNAME record: a name of the external book (or add-in) whose SUPBOOK record it follows.
	/// Its data: options (2), sheet index + 1 or 0 (2), reserved (2), the name as a short string, the name's formula.
	/// </summary>
	internal class DefinedNameRecord : BiffRecord2
	{
		private const int ExternNameRecordId = 0x23;
		private static readonly byte[] RefErrorFormula = { 2, 0, 0x1C, 0x17 }; //cce = 2, ptgErr #REF!

		internal DefinedNameRecord(int aId, byte[] aData) : base(aId, aData)
		{
		}

		/// <summary>A name of the whole book (or an add-in function), followed by a #REF! formula.</summary>
		internal static DefinedNameRecord CreateNameWithTrailer(string name)
		{
			// -1 is stored as sheetIndex + 1 = 0, which marks a name of the whole book.
			return CreateNameWithIndex(-1, name);
		}

		/// <summary>A name local to sheet sheetIndex (0 based) of the external book.</summary>
		internal static DefinedNameRecord CreateNameWithIndex(int sheetIndex, string name)
		{
			XlsString xs = new XlsString(ScopeKind.String8Bit, name, null, false);
			int strLen = xs.GetByteCount();
			// Options (2), sheet index (2), reserved (2), then the string and the 4-byte formula;
			// options and reserved stay zero.
			byte[] data = new byte[6 + strLen + RefErrorFormula.Length];
			// Stored one higher, so sheet 0 is written as 1; ReadSheetIndex subtracts the 1 again.
			ByteBufferHelper.WriteUInt16(data, 2, (UInt16)(sheetIndex + 1));
			xs.WriteTo(data, 6);
			Array.Copy(RefErrorFormula, 0, data, 6 + strLen, RefErrorFormula.Length);
			return new DefinedNameRecord(ExternNameRecordId, data);
		}

		internal string Name
		{
			get
			{
				string result = String.Empty;
				long bytesRead = 0;
				// The name string starts at byte 6, after the options, sheet index and reserved
				// words.
				XlsStringCodec.ReadXlsString(false, fData, 6, false, 0, ref result, ref bytesRead);
				return result;
			}
		}

		/// <summary>The name goes to the SUPBOOK it follows.</summary>
		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetReferences().AddExternalName(this);
		}

		/// <summary>The sheet of the external book the name is local to, or -1 for a name of the whole book.</summary>
		internal int ReadSheetIndex()
		{
			return GetWord(2) - 1;
		}
	}
}
