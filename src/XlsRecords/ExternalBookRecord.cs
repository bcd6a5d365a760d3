/*
 * Wraps a raw external-book record whose data starts with a 16-bit sheet count at offset 0. A
 * 4-byte record with marker 0x0401 at offset 2 is a self reference, and one with 0x3A01 is an
 * add-in. Other records hold a book-name string at offset 2 followed by sheet-name strings.
 * Factory methods build these layouts, and sheet-name methods read, find or append strings while
 * keeping the count word in step. EncodePath and DecodePath convert between file paths and the
 * control-character form stored in the book name. External names attached to the book are cloned,
 * written and sized together with the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FlexCel.Core;
using XlsErr = FlexCel.XlsAdapter.XlsErr;

namespace XlsRecords
{
	internal class ExternalBookRecord : BiffRecord2
	{
		#region Variables

		private const int SupBookRecordId = 0x01AE;
		private const int SelfReferenceMarker = 0x0401;
		private const int AddInMarker = 0x3A01;
		private const int MaxSheetCount = 0xFFFA;
		private const int NoSheet = 0xFFFE;
		private const int MaxNameLength = 255;

		internal ObjectList RefItems;
		internal DefinedNameCollection ExternalNames;

		#endregion

		#region Constructors

		internal ExternalBookRecord(int id, byte[] data)
			: base(id, data)
		{
			ExternalNames = new DefinedNameCollection();
		}

		/// <summary>
		/// The data is the little-endian sheet count followed by bytes 1 and 0x04, which
		/// ReadWord(2) reads back as SelfReferenceMarker.
		/// </summary>
		internal ExternalBookRecord(int sheetCount) : this(SupBookRecordId, null)
		{
			byte[] b = BitConverter.GetBytes((ushort)sheetCount);
			byte[] buf = new byte[] {b[0],
									    b[1],
										1,
										0X04};
			fData = buf;
		}

		internal static ExternalBookRecord CreateAddInBook()
		{
			// Sheet count 1, then bytes 1 and 0x3A, which ReadWord(2) reads as AddInMarker.
			return new ExternalBookRecord(SupBookRecordId, new byte[] { 1, 0, 1, 0x3A });
		}

		internal static ExternalBookRecord CreateWorkbookLink(string fileName, string sheetName)
		{
			XlsString bookName = new XlsString(ScopeKind.Is16Bits, EncodePath(fileName), null, false);
			bool noSheet = sheetName == null || sheetName.Length == 0;
			XlsString tabName = null;
			int tabLength = 0;
			if (!noSheet)
			{
				sheetName = SheetNameTable.SanitizeSheetName(sheetName);
				tabName = new XlsString(ScopeKind.Is16Bits, sheetName, null, false);
				tabLength = tabName.GetByteCount();
			}

			// The layout is a sheet-count word (1 when a sheet name is given, else 0), then the
			// encoded book name, then the optional sheet name.
			byte[] data = new byte[2 + bookName.GetByteCount() + tabLength];
			if (noSheet)
			{
				ByteBufferHelper.WriteUInt16(data, 0, 0);
			}
			else
			{
				ByteBufferHelper.WriteUInt16(data, 0, 1);
			}
			bookName.WriteTo(data, 2);
			if (tabName != null)
			{
				tabName.WriteTo(data, 2 + bookName.GetByteCount());
			}
			return new ExternalBookRecord(SupBookRecordId, data);
		}

		internal static ExternalBookRecord CreateAddInFunction(string functionName, string fileName)
		{
			XlsString name = new XlsString(ScopeKind.Is16Bits, functionName + '\u0003' + EncodePath(fileName), null, false);
			byte[] data = new byte[2 + name.GetByteCount()];
			name.WriteTo(data, 2);
			return new ExternalBookRecord(SupBookRecordId, data);
		}

		#endregion

		#region Public Functions

		internal bool IsSelfReference()
		{
			return fData.Length == 4 && ReadWord(2) == SelfReferenceMarker;
		}

		internal bool IsAddIn()
		{
			return fData.Length == 4 && ReadWord(2) == AddInMarker;
		}

		internal string GetBookAndSheetName()
		{
			// Reads the word at offset 2 as the string's length and accepts only 1..MaxNameLength.
			// A nonzero sheet count at offset 0 also rejects the record.
			int nameLength = ReadWord(2);
			if (nameLength < 1 || nameLength > MaxNameLength)
			{
				return null;
			}
			if (ReadWord(0) != 0)
			{
				return null;
			}

			string name = null;
			long bytesRead = 0L;
			XlsStringCodec.ReadXlsString(true, fData, 4, true, nameLength, ref name, ref bytesRead);
			// Names starting with a control character below 3 return null.
			if (name == null || name.Length < 1 || name[0] < 3)
			{
				return null;
			}

			int separator = name.IndexOf('\u0003');
			if (separator < 0)
			{
				return name;
			}

			string first = name.Substring(0, separator);
			string second = string.Empty;
			if (separator + 1 < name.Length)
			{
				second = name.Substring(separator + 1);
				// A one-character second part is kept as it is. Longer parts starting with \0 or
				// \2 become empty, and a \1 prefix is stripped and the rest decoded as a path.
				if (second.Length > 1)
				{
					switch (second[0])
					{
						case '\u0000':
						case '\u0002':
							second = string.Empty;
							break;
						case '\u0001':
							second = DecodePath(second.Substring(1));
							break;
					}
				}
			}
			return first + '\u0003' + second;
		}

		internal void SetSheetCount(int sheetCount)
		{
			if (!IsSelfReference())
			{
				// Only the self-reference layout has a bare sheet count, so any other record
				// raises ErrExcelInvalid.
				ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid, new object[0]);
			}
			ByteBufferHelper.AddWordChecked(fData, 0, sheetCount, MaxSheetCount, XlsErr.ErrTooManySheets);
		}

		internal string GetFirstName()
		{
			if (IsSelfReference() || IsAddIn())
			{
				return string.Empty;
			}

			BiffRecord2 record = this;
			int pos = 2;
			// The book name is read starting at offset 2, just past the count word.
			XlsString bookName = new XlsString(ScopeKind.Is16Bits, ref record, ref pos);
			string result = bookName.Text;
			if (result.Length > 0)
			{
				if (result[0] == 0)
				{
					result = string.Empty;
				}
				else if (result[0] == 1)
				{
					result = DecodePath(result.Substring(1));
				}
				else if (result[0] == 2)
				{
					result = string.Empty;
				}
			}
			return result;
		}

		internal void SetLinkTarget(string target)
		{
			if (string.IsNullOrEmpty(target))
			{
				ErrorHandler.ThrowException((XlsErr)60, new object[] { "SetLink" });
			}

			target = EncodePath(target);
			if (target.Length > MaxNameLength)
			{
				// The length check uses the encoded form, because encoding can lengthen or shorten
				// the path.
				ErrorHandler.ThrowException((XlsErr)59, new object[] { fData, MaxNameLength });
			}

			if (IsSelfReference() || IsAddIn())
			{
				return;
			}
			// Self-reference, add-in and too-short records keep their data. An invalid stored
			// length also leaves the record as it is.
			if (fData.Length <= 4)
			{
				return;
			}

			int oldLength = ReadWord(2);
			if (oldLength < 1 || oldLength > MaxNameLength)
			{
				return;
			}

			int oldByteCount = (int)XlsStringCodec.ReadVariableNumber(true, fData, 2, false, 0L);
			XlsString newName = new XlsString(ScopeKind.Is16Bits, target, null, false);
			int newByteCount = newName.GetByteCount();
			// This step splices the new name in place of the old one, keeping the count word and
			// the trailing sheet names. Example: 20 data bytes with old name 10 and new name 14
			// give 24 bytes, and the 8 tail bytes move from offset 12 to offset 16.
			byte[] data = new byte[fData.Length - oldByteCount + newByteCount];
			Array.Copy(fData, 0, data, 0, 2);
			newName.WriteTo(data, 2);
			Array.Copy(fData, 2 + oldByteCount, data, 2 + newByteCount, fData.Length - oldByteCount - 2);
			fData = data;
		}

		internal int GetSheetCount()
		{
			return ReadWord(0);
		}

		internal string GetNameAt(int index, WorkbookModel workbook)
		{
			int sheetCount = ReadWord(0);
			// Out-of-range indexes return the formula reference-error string instead of throwing.
			if (index < 0 || index >= sheetCount)
			{
				return TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef);
			}
			if (ReadWord(2) == SelfReferenceMarker)
			{
				return workbook.GetSheetName(index);
			}

			BiffRecord2 record = this;
			try
			{
				int pos = 2;
				// The loop skips the book name plus index sheet names, so index 0 skips only the
				// book name and reads the first sheet.
				for (int i = 0; i <= index; i++)
				{
					new XlsString(ScopeKind.Is16Bits, ref record, ref pos);
				}
				XlsString sheetName = new XlsString(ScopeKind.Is16Bits, ref record, ref pos);
				return sheetName.Text;
			}
			catch (Exception ex)
			{
				// Outside recovery mode the read error propagates. In recovery mode it is traced
				// when tracing is on, and the placeholder "INVALID" is returned.
				if (!workbook.get_Workbook().RecoveryMode)
				{
					throw;
				}
				if (FlexCelTrace.IsTracingEnabled())
				{
					FlexCelTrace.Write(new TRecoveryInvalidNameError(ErrorHandler.GetString(XlsErr.RecoveryInvalidName, new object[0]), workbook.get_Workbook().ActiveFileName, index + 1, ex.Message));
				}
				return "INVALID";
			}
		}

		internal void AddSheetNames(List<string> sheetNames)
		{
			if (sheetNames == null || sheetNames.Count == 0)
			{
				return;
			}

			int addedLength = 0;
			XlsString[] names = new XlsString[sheetNames.Count];
			for (int i = 0; i < sheetNames.Count; i++)
			{
				string sheetName = SheetNameTable.SanitizeSheetName(sheetNames[i]);
				names[i] = new XlsString(ScopeKind.Is16Bits, sheetName, null, false);
				addedLength += names[i].GetByteCount();
			}

			// Names are sanitized and appended after the existing data. AddWordChecked updates the
			// count word with sheetNames.Count, limited by MaxSheetCount.
			byte[] data = new byte[fData.Length + addedLength];
			Array.Copy(fData, 0, data, 0, fData.Length);
			ByteBufferHelper.AddWordChecked(data, 0, sheetNames.Count, MaxSheetCount, XlsErr.ErrTooManySheets);
			int pos = fData.Length;
			foreach (XlsString name in names)
			{
				name.WriteTo(data, pos);
				pos += name.GetByteCount();
			}
			fData = data;
		}

		internal int FindOrAddSheetName(string sheetName)
		{
			if (sheetName == null || sheetName.Length == 0)
			{
				// Null or empty names return NoSheet instead of an index.
				return NoSheet;
			}

			sheetName = SheetNameTable.SanitizeSheetName(sheetName);
			int sheetCount = ReadWord(0);
			BiffRecord2 record = this;
			int pos = 2;
			// This loop reads sheetCount + 1 strings. The first (i = 0) is the book name and is
			// skipped, so a match at i gives sheet index i - 1. The comparison ignores case using
			// the invariant culture.
			for (int i = 0; i <= sheetCount; i++)
			{
				XlsString existing = new XlsString(ScopeKind.Is16Bits, ref record, ref pos);
				if (i != 0 && string.Equals(sheetName, existing.Text, StringComparison.InvariantCultureIgnoreCase))
				{
					return i - 1;
				}
			}

			XlsString newName = new XlsString(ScopeKind.Is16Bits, sheetName, null, false);
			byte[] data = new byte[fData.Length + newName.GetByteCount()];
			Array.Copy(fData, 0, data, 0, fData.Length);
			newName.WriteTo(data, fData.Length);
			fData = data;
			ByteBufferHelper.AddWordChecked(fData, 0, 1, int.MaxValue, XlsErr.ErrTooManyEntries);
			// The old count is the zero-based index of the name appended just above.
			return sheetCount;
		}

		internal void AddExternalName(DefinedNameRecord name)
		{
			ExternalNames.Add(name);
		}

		internal void AddRefItem(FormatItem item)
		{
			ObjectList.Add(ref RefItems, item);
		}

		#endregion

		#region Path encoding

		private static string EncodePath(string path)
		{
			// A value equal to the reference-error string is stored without encoding.
			if (string.Equals(path, TFormulaMessages.ErrString(TFlxFormulaErrorValue.ErrRef), StringComparison.Ordinal))
			{
				return path;
			}

			StringBuilder result = new StringBuilder();
			result.Append('\u0001');
			if (path == null || path.Trim().Length == 0)
			{
				return Convert.ToString('\0');
			}

			string fileName = Path.GetFileName(path);
			string folder = Path.GetDirectoryName(path);
			if (folder == null || folder.Trim().Length == 0)
			{
				return "\u0001" + fileName;
			}

			folder = Path.Combine(folder, fileName);
			int start = 0;
			if (folder.StartsWith("\\\\"))
			{
				result.Append('\u0001');
				result.Append('@');
				start += 2;
			}
			else if (folder.Length >= 2 && folder[1] == ':')
			{
				result.Append('\u0001');
				result.Append(folder[0]);
				start += 2;
				if (folder.Length >= 3 && folder[2] == '\\')
				{
					start++;
				}
			}
			else if (folder.Length >= 1 && folder[0] == '\\')
			{
				result.Append('\u0002');
				start++;
			}

			folder = folder.Substring(start);
			folder = folder.Replace("..\\", Convert.ToString('\u0004'));
			folder = folder.Replace("\\", Convert.ToString('\u0003'));
			result.Append(folder);
			return result.ToString();
		}

		private static string DecodePath(string encoded)
		{
			StringBuilder result = new StringBuilder(encoded.Length * 2);
			for (int i = 0; i < encoded.Length; i++)
			{
				if (encoded[i] == 1)
				{
					i++;
					if (encoded[i] == '@')
					{
						result.Append('\\');
						result.Append('\\');
					}
					else
					{
						result.Append(encoded[i]);
						result.Append(':');
						result.Append('\\');
					}
				}
				else if (encoded[i] == 2)
				{
					result.Append('\\');
				}
				else if (encoded[i] == 3)
				{
					result.Append('\\');
				}
				else if (encoded[i] == 4)
				{
					result.Append('.');
					result.Append('.');
					result.Append('\\');
				}
				else if (encoded[i] >= ' ')
				{
					result.Append(encoded[i]);
				}
			}
			return result.ToString();
		}

		#endregion

		#region Hooks

		internal override void AddTo(WorkbookModel workbook, ApplyContext context)
		{
			workbook.GetReferences().AddSupBook(this);
		}

		protected override BiffRecord Clone(ObjectLinkInfo info)
		{
			// The external names get a new collection filled by CopyNamesFrom, so the clone does
			// not share the original's collection.
			ExternalBookRecord result = (ExternalBookRecord)base.Clone(info);
			result.ExternalNames = new DefinedNameCollection();
			result.ExternalNames.CopyNamesFrom(ExternalNames, info);
			return result;
		}

		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int position)
		{
			base.WriteTo(writer, context, position);
			// The book's external names are written right after the record itself, which is why
			// both size methods add their sizes.
			ExternalNames.WriteRecords(writer, context, position);
		}

		internal override int GetRecordSize()
		{
			return base.GetRecordSize() + (int)ExternalNames.TotalRecordSize();
		}

		internal override int GetTotalSize()
		{
			int result = base.GetTotalSize();
			for (int i = 0; i < ExternalNames.Count; i++)
			{
				result += ExternalNames[i].GetTotalSize();
			}
			return result;
		}

		#endregion
	}
}
