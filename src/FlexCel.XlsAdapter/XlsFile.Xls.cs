using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FlexCel.Core;
using XlsRecords;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Reads the Workbook stream of an .xls file (BIFF8 in an OLE compound file, through CompoundFileStream and BiffRecordReader; the globals
	/// load in a WorkbookModel): sheets, cell values (formulas as their cached results), formats, fonts, merged cells, column widths and row heights.
	/// </summary>
	public partial class XlsFile
	{
		/// <summary>The records of a BIFF8 stream, one after the other.</summary>
		private class TBiffStream
		{
			internal byte[] Data;
			internal int Pos;
			internal int Id;
			internal int Start;
			internal int Length;

			internal bool Next()
			{
				if (Pos + 4 > Data.Length) return false;
				Id = BitConverter.ToUInt16(Data, Pos);
				Length = BitConverter.ToUInt16(Data, Pos + 2);
				Start = Pos + 4;
				Pos = Start + Length;
				return Pos <= Data.Length;
			}

			internal byte[] Body()
			{
				byte[] Result = new byte[Length];
				Array.Copy(Data, Start, Result, 0, Length);
				return Result;
			}
		}

		private void OpenXls(Stream aStream)
		{
			using (CompoundFileStream cfb = new CompoundFileStream(aStream))
			{
				NewFile(0);
				if (cfb.OpenStream("\u0005SummaryInformation", true))
				{
					PropertySetReader summary = new PropertySetReader();
					summary.Read(cfb);
					foreach (TPropertyId id in Enum.GetValues(typeof(TPropertyId)))
					{
						object v = summary.GetValue((uint)id);
						if (v != null && id != TPropertyId.None) FProperties[id] = v;
					}
				}
				if (!cfb.OpenStream("Workbook", true)) cfb.OpenStream("Book");

				WorkbookModel globals = new WorkbookModel(this);
				globals.CreateCharts();
				BiffRecordReader reader = new BiffRecordReader(cfb, globals.Charts(), globals.GetSharedStrings(), this, globals.get_Borders(), globals.FillPatterns(),
					new PasswordHolder(Protection), XlsBiffVersion, globals.GetNames(), null, globals.mdh);
				reader.FinishSheet();
				globals.ReadRecords(reader, reader.AddFormat(true) as aez);
				FDates1904 = globals.meo;

				CellFormatList cellXfs = globals.GetCellFormats();
				FFormats = new List<TFlxFormat>();
				FFonts.Clear();
				for (int i = 0; i < cellXfs.Count; i++)
				{
					FFormats.Add(cellXfs[i].ToFormat(globals.GetStyles(), globals.GetFonts(), globals.GetFormatTable(), globals.get_Borders(), globals.FillPatterns()));
					AddFont(FFormats[i].Font);
				}
				SheetNameList sheets = globals.GetSheetStore().GetBoundSheets();
				for (int i = 0; i < sheets.Count; i++)
				{
					TSheet sheet = NewSheet(i + 1);
					sheet.Name = sheets[i].SheetName;
					FSheets.Add(sheet);
				}
				for (int i = 0; i < sheets.Count; i++)
				{
					reader.SeekToSheetPart(i, globals);
					reader.FinishSheet();
					ReadXlsSheet(reader, i + 1);
				}
			}
			FActiveSheet = FSheets.Count > 0 ? 1 : 0;
		}

		/// <summary>Sets the value of a cell record (as it comes alone or out of a MULRK/MULBLANK record) in the sheet.</summary>
		private void SetXlsCell(int sheetIndex, int row, CellRecord cell)
		{
			SetCellValue(sheetIndex, row, cell.Col + 1, cell.GetValue(null), Math.Max(0, cell.XF));
		}

		private void ReadXlsSheet(BiffRecordReader reader, int sheetIndex)
		{
			TSheet sheet = FSheets[sheetIndex - 1];
			FormulaRecord formula = null;
			if (reader.writeState.Id != 0x809) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			int depth = 0;
			do
			{
				int recordId = reader.writeState.Id;
				int row;
				BiffRecord rec = reader.AddFormat(out row, true);
				row++;
				if (recordId == 0x809) depth++; //a chart inside the sheet goes from its own BOF to its EOF.
				else if (recordId == 0x0A) depth--;
				if (depth != 1) continue;
				CellBlockReader block = rec as CellBlockReader;
				ColumnInfoRecord colInfo = rec as ColumnInfoRecord;
				RowRecord rowRecord = rec as RowRecord;
				if (block != null) while (!block.Eof()) SetXlsCell(sheetIndex, row, block.ReadNextRecord());
				else if (rec is FormulaRecord)
				{
					formula = (FormulaRecord)rec;
					SetXlsCell(sheetIndex, row, formula);
				}
				else if (rec is StringRecord && formula != null)
				{
					formula.SetStringValue((StringRecord)rec);
					SetXlsCell(sheetIndex, formula.Row + 1, formula);
				}
				else if (rec is CellRecord) SetXlsCell(sheetIndex, row, (CellRecord)rec);
				else if (colInfo != null)
				{
					for (int c = colInfo.get_FirstColumn() + 1; c <= Math.Min(colInfo.get_LastColumn() + 1, FlxConsts.Max_Columns + 1); c++)
						sheet.ColWidths[c] = (colInfo.get_Options() & 1) != 0 ? 0 : colInfo.get_Width();
				}
				else if (rowRecord != null)
				{
					if ((rowRecord.GetOptionWord() & 0x20) != 0) sheet.RowHeights[row] = 0;
					else if ((rowRecord.GetOptionWord() & 0x40) != 0) sheet.RowHeights[row] = rowRecord.get_Height();
				}
				else if (rec is agb)
				{
					agb merged = (agb)rec;
					for (int k = 0; k < merged.GetWord(0); k++)
						sheet.MergedCells.Add(new TXlsCellRange(merged.GetWord(2 + k * 8) + 1, merged.GetWord(6 + k * 8) + 1, merged.GetWord(4 + k * 8) + 1, merged.GetWord(8 + k * 8) + 1));
				}
			}
			while (depth > 0);
		}

		/// <summary>
		/// Encrypts or decrypts (RC4 does both) the bodies of the records from start on, as Excel does: BOF, FILEPASS and INTERFACEHDR stay
		/// as they are, and so do the sheet positions of BOUNDSHEET records.
		/// </summary>
		private static void Rc4Records(byte[] data, int start, EncryptionProvider rc4)
		{
			TBiffStream rd = new TBiffStream();
			rd.Data = data;
			rd.Pos = start;
			while (rd.Next())
			{
				if (rd.Id == 0x809 || rd.Id == 0x2F || rd.Id == 0xE1 || rd.Length == 0) continue;
				byte[] converted = rc4.Decrypt(rd.Body(), rd.Start, 0, rd.Length, 0);
				int keep = rd.Id == 0x85 ? 4 : 0;
				Array.Copy(converted, keep, data, rd.Start + keep, rd.Length - keep);
			}
		}

		#region Write
		private static void WriteRecord(IBinaryWriter w, int id, MemoryStream body)
		{
			w.WriteKeyedPair((ushort)id, (ushort)body.Length);
			w.Write(body.ToArray(), (int)body.Length);
		}

		private static BinaryWriter Body(out MemoryStream body)
		{
			body = new MemoryStream();
			return new BinaryWriter(body, Encoding.Unicode);
		}

		/// <summary>An XLUnicodeString (or ShortXLUnicodeString), always in UTF-16.</summary>
		private static void WriteBiffString(BinaryWriter b, string s, bool longLength)
		{
			if (longLength) b.Write((ushort)s.Length); else b.Write((byte)s.Length);
			b.Write((byte)1);
			b.Write(Encoding.Unicode.GetBytes(s));
		}

		private const int StyleXFs = 15;

		/// <summary>
		/// Writes the workbook as BIFF8 records (through RecordWriter) in the Workbook stream of a new compound file.
		/// The cells' formats go after the 15 style formats Excel expects; formulas are saved as their last results.
		/// </summary>
		private void SaveXls(Stream aStream)
		{
			RecordWriter w = new RecordWriter();
			MemoryStream body;
			BinaryWriter b = Body(out body);
			b.Write((ushort)0x600); b.Write((ushort)5); b.Write((ushort)0x0DBB); b.Write((ushort)0x07CC); b.Write(0); b.Write(6);
			WriteRecord(w, 0x809, body);
			Rc4Encryption rc4 = string.IsNullOrEmpty(Protection.OpenPassword) ? null : new Rc4Encryption(Protection.OpenPassword, false);
			if (rc4 != null) w.Write(rc4.BuildHeader(), rc4.GetHeaderSize());
			b = Body(out body); b.Write((ushort)1200); WriteRecord(w, 0x42, body);
			b = Body(out body); b.Write(new ushort[] { 0, 0, 0x3000, 0x2000, 0x38, 0, 0, 1, 0x258 }.SelectMany(BitConverter.GetBytes).ToArray()); WriteRecord(w, 0x3D, body);
			b = Body(out body); b.Write((ushort)(FDates1904 ? 1 : 0)); WriteRecord(w, 0x22, body);

			List<TFlxFont> fonts = new List<TFlxFont>();
			List<string> customFormats = new List<string>();
			foreach (TFlxFormat f in FFormats)
			{
				if (fonts.FindIndex(x => x.Equals(f.Font)) < 0) fonts.Add(f.Font);
				string fmt = f.Format ?? string.Empty;
				if (Array.IndexOf(BuiltInNumFmts, fmt) < 0 && !customFormats.Contains(fmt)) customFormats.Add(fmt);
			}
			for (int i = 0; i < fonts.Count + 3; i++)
			{
				TFlxFont f = fonts[Math.Max(0, i - 3)];
				b = Body(out body);
				b.Write((ushort)f.Size20);
				b.Write((ushort)(((f.Style & TFlxFontStyles.Italic) != 0 ? 2 : 0) | ((f.Style & TFlxFontStyles.StrikeOut) != 0 ? 8 : 0)));
				b.Write((ushort)0x7FFF);
				b.Write((ushort)((f.Style & TFlxFontStyles.Bold) != 0 ? 700 : 400));
				b.Write((ushort)0);
				b.Write((byte)(f.Underline == TFlxUnderline.Double ? 2 : f.Underline == TFlxUnderline.None ? 0 : 1));
				b.Write(new byte[3]);
				WriteBiffString(b, f.Name, false);
				WriteRecord(w, 0x31, body);
			}
			for (int i = 0; i < customFormats.Count; i++)
			{
				b = Body(out body); b.Write((ushort)(164 + i)); WriteBiffString(b, customFormats[i], true); WriteRecord(w, 0x41E, body);
			}
			for (int i = 0; i < StyleXFs + FFormats.Count; i++)
			{
				TFlxFormat f = i < StyleXFs ? FFormats[0] : FFormats[i - StyleXFs];
				int font = fonts.FindIndex(x => x.Equals(f.Font));
				int numFmt = Array.IndexOf(BuiltInNumFmts, f.Format ?? string.Empty);
				b = Body(out body);
				b.Write((ushort)(font == 0 ? 0 : font + 4));
				b.Write((ushort)(i < StyleXFs ? 0 : numFmt >= 0 ? numFmt : 164 + customFormats.IndexOf(f.Format)));
				b.Write((ushort)(i < StyleXFs ? 0xFFF5 : (f.Locked ? 1 : 0) | (f.Hidden ? 2 : 0)));
				b.Write((byte)(((int)f.HAlignment & 7) | (f.WrapText ? 8 : 0) | (((int)f.VAlignment & 7) << 4)));
				b.Write(f.Rotation);
				b.Write((byte)(f.Indent & 15));
				b.Write((byte)(i < StyleXFs ? 0 : 0xFC));
				b.Write(0); b.Write(0); b.Write((ushort)0x20C0);
				WriteRecord(w, 0xE0, body);
			}
			b = Body(out body); b.Write((ushort)0x8000); b.Write((byte)0); b.Write((byte)0xFF); WriteRecord(w, 0x293, body);
			long[] boundSheets = new long[FSheets.Count];
			for (int i = 0; i < FSheets.Count; i++)
			{
				boundSheets[i] = w.Position + 4;
				b = Body(out body); b.Write(0); b.Write((ushort)0); WriteBiffString(b, FSheets[i].Name, false); WriteRecord(w, 0x85, body);
			}
			WriteRecord(w, 0x0A, new MemoryStream());

			long[] sheetPos = new long[FSheets.Count];
			for (int i = 0; i < FSheets.Count; i++)
			{
				sheetPos[i] = w.Position;
				WriteXlsSheet(w, FSheets[i]);
			}
			byte[] data = w.ToByteArray();
			for (int i = 0; i < FSheets.Count; i++) BitConverter.GetBytes((uint)sheetPos[i]).CopyTo(data, boundSheets[i]);
			if (rc4 != null) Rc4Records(data, 0, rc4);
			if (data.Length < 4096) Array.Resize(ref data, 4096);
			WriteCompoundFile(aStream, "Workbook", data);
		}

		private void WriteXlsSheet(RecordWriter w, TSheet sheet)
		{
			MemoryStream body;
			BinaryWriter b = Body(out body);
			b.Write((ushort)0x600); b.Write((ushort)0x10); b.Write((ushort)0x0DBB); b.Write((ushort)0x07CC); b.Write(0); b.Write(6);
			WriteRecord(w, 0x809, body);
			int lastRow = 0, lastCol = 0;
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
				foreach (int c in r.Value.Keys) { lastRow = Math.Max(lastRow, r.Key); lastCol = Math.Max(lastCol, c); }
			b = Body(out body); b.Write(0); b.Write(lastRow); b.Write((ushort)0); b.Write((ushort)lastCol); b.Write((ushort)0); WriteRecord(w, 0x200, body);
			foreach (int col in new SortedSet<int>(sheet.ColWidths.Keys))
			{
				b = Body(out body);
				b.Write((ushort)(col - 1)); b.Write((ushort)(col - 1)); b.Write((ushort)sheet.ColWidths[col]); b.Write((ushort)StyleXFs);
				b.Write((ushort)(sheet.ColWidths[col] == 0 ? 1 : 0)); b.Write((ushort)0);
				WriteRecord(w, 0x7D, body);
			}
			foreach (KeyValuePair<int, int> h in sheet.RowHeights)
			{
				b = Body(out body);
				b.Write((ushort)(h.Key - 1)); b.Write((ushort)0); b.Write((ushort)0); b.Write((ushort)h.Value); b.Write(0);
				b.Write(0x100 | 0x40 | (h.Value == 0 ? 0x20 : 0) | (StyleXFs << 16));
				WriteRecord(w, 0x208, body);
			}
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
				foreach (KeyValuePair<int, TCell> c in r.Value)
				{
					object v = c.Value.Value;
					TFormula fmla = v as TFormula;
					if (fmla != null) v = TExcelTypes.ConvertToAllowedObject(fmla.Result, FDates1904);
					if (v is TRichString) v = v.ToString();
					b = Body(out body);
					b.Write((ushort)(r.Key - 1)); b.Write((ushort)(c.Key - 1)); b.Write((ushort)(StyleXFs + c.Value.XF));
					int id = 0x201;
					if (v is double) { id = 0x203; b.Write((double)v); }
					else if (v is string) { id = 0x204; WriteBiffString(b, (string)v, true); }
					else if (v is bool) { id = 0x205; b.Write((byte)((bool)v ? 1 : 0)); b.Write((byte)0); }
					else if (v is TFlxFormulaErrorValue) { id = 0x205; b.Write((byte)(TFlxFormulaErrorValue)v); b.Write((byte)1); }
					WriteRecord(w, id, body);
				}
			b = Body(out body); b.Write((ushort)0x6B6); b.Write(0); b.Write(64); b.Write(0); b.Write(0); WriteRecord(w, 0x23E, body);
			if (sheet.MergedCells.Count > 0)
			{
				b = Body(out body);
				b.Write((ushort)sheet.MergedCells.Count);
				foreach (TXlsCellRange m in sheet.MergedCells)
				{
					b.Write((ushort)(m.Top - 1)); b.Write((ushort)(m.Bottom - 1)); b.Write((ushort)(m.Left - 1)); b.Write((ushort)(m.Right - 1));
				}
				WriteRecord(w, 0xE5, body);
			}
			WriteRecord(w, 0x0A, new MemoryStream());
		}

		/// <summary>
		/// A compound file with one stream of 4096 bytes or more (so in normal sectors): the stream's sectors, the directory, then the FAT.
		/// </summary>
		private static void WriteCompoundFile(Stream aStream, string streamName, byte[] data)
		{
			int dataSectors = (data.Length + 511) / 512;
			int fatSectors = 1;
			while ((dataSectors + 1 + fatSectors + 127) / 128 > fatSectors) fatSectors++;
			if (fatSectors > 109) ErrorHandler.ThrowException(XlsErr.ErrFileIsNotSupported);
			BinaryWriter b = new BinaryWriter(aStream, Encoding.Unicode);
			b.Write(0xE11AB1A1E011CFD0UL); b.Write(new byte[16]); b.Write((ushort)0x3E); b.Write((ushort)3); b.Write((ushort)0xFFFE); b.Write((ushort)9); b.Write((ushort)6);
			b.Write(new byte[6]); b.Write(0); b.Write(fatSectors); b.Write(dataSectors); b.Write(0); b.Write(4096); b.Write(-2); b.Write(0); b.Write(-2); b.Write(0);
			for (int i = 0; i < 109; i++) b.Write(i < fatSectors ? dataSectors + 1 + i : -1);
			b.Write(data);
			b.Write(new byte[dataSectors * 512 - data.Length]);
			WriteDirectoryEntry(b, "Root Entry", 5, 1, -2, 0);
			WriteDirectoryEntry(b, streamName, 2, -1, 0, data.Length);
			WriteDirectoryEntry(b, string.Empty, 0, -1, 0, 0);
			WriteDirectoryEntry(b, string.Empty, 0, -1, 0, 0);
			for (int i = 0; i < fatSectors * 128; i++)
			{
				if (i < dataSectors) b.Write(i == dataSectors - 1 ? -2 : i + 1);
				else if (i == dataSectors) b.Write(-2);
				else if (i <= dataSectors + fatSectors) b.Write(-3);
				else b.Write(-1);
			}
			b.Flush();
		}

		private static void WriteDirectoryEntry(BinaryWriter b, string name, byte type, int child, int start, int size)
		{
			byte[] n = Encoding.Unicode.GetBytes(name);
			b.Write(n); b.Write(new byte[64 - n.Length]); b.Write((ushort)(name.Length == 0 ? 0 : n.Length + 2)); b.Write(type); b.Write((byte)1);
			b.Write(-1); b.Write(-1); b.Write(child); b.Write(new byte[36]); b.Write(start); b.Write(size); b.Write(0);
		}
		#endregion
	}
}
