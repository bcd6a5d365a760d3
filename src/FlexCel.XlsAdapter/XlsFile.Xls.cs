using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FlexCel.Core;
using XlsRecords;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// Reads the Workbook stream of an .xls file (BIFF8 in an OLE compound file, through CompoundFileStream): sheets, cell values
	/// (formulas as their cached results), formats, fonts, merged cells, column widths and row heights.
	/// </summary>
	public partial class XlsFile
	{
		/// <summary>The records of a BIFF8 stream, one after the other; Continue gives the CONTINUE records that follow.</summary>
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

			internal int Word(int offset) { return BitConverter.ToUInt16(Data, Start + offset); }
			internal int Byte(int offset) { return Data[Start + offset]; }

			internal List<byte[]> Continue()
			{
				List<byte[]> Result = new List<byte[]>();
				Result.Add(Body());
				while (Pos + 4 <= Data.Length && BitConverter.ToUInt16(Data, Pos) == 0x3C)
				{
					Next();
					Result.Add(Body());
				}
				return Result;
			}

			internal byte[] Body()
			{
				byte[] Result = new byte[Length];
				Array.Copy(Data, Start, Result, 0, Length);
				return Result;
			}
		}

		/// <summary>Reads strings that may go on in the next CONTINUE record; there a continued string starts with its flags byte again.</summary>
		private class TSstReader
		{
			private List<byte[]> segments;
			private int seg;
			private int pos;

			internal TSstReader(List<byte[]> aSegments, int start)
			{
				segments = aSegments;
				pos = start;
			}

			private void Skip()
			{
				while (seg < segments.Count && pos >= segments[seg].Length)
				{
					seg++;
					pos = 0;
				}
			}

			internal int Byte()
			{
				Skip();
				return segments[seg][pos++];
			}

			internal int Word() { return Byte() | (Byte() << 8); }
			internal int Long() { return Word() | (Word() << 16); }

			internal string String(bool longLength)
			{
				int cch = longLength ? Word() : Byte();
				int flags = Byte();
				int runs = (flags & 8) != 0 ? Word() : 0;
				int ext = (flags & 4) != 0 ? Long() : 0;
				StringBuilder Result = new StringBuilder(cch);
				bool wide = (flags & 1) != 0;
				for (int i = 0; i < cch; i++)
				{
					if (pos >= segments[seg].Length)
					{
						Skip();
						wide = (segments[seg][pos++] & 1) != 0;
					}
					Result.Append(wide ? (char)Word() : (char)Byte());
				}
				for (int i = 0; i < runs * 4 + ext; i++) Byte();
				return Result.ToString();
			}
		}

		private static string BiffString(TBiffStream rd, int offset, bool longLength)
		{
			List<byte[]> seg = new List<byte[]>();
			seg.Add(rd.Body());
			return new TSstReader(seg, offset).String(longLength);
		}

		private static double RkValue(uint rk)
		{
			double Result = (rk & 2) != 0 ? (double)((int)rk >> 2) : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
			return (rk & 1) != 0 ? Result / 100 : Result;
		}

		private void OpenXls(Stream aStream)
		{
			TBiffStream rd = new TBiffStream();
			using (CompoundFileStream cfb = new CompoundFileStream(aStream))
			{
				if (!cfb.OpenStream("Workbook", true)) cfb.OpenStream("Book");
				rd.Data = new byte[cfb.Length];
				cfb.WriteStreamData(rd.Data, rd.Data.Length);
			}
			NewFile(0);
			List<TFlxFont> fonts = new List<TFlxFont>();
			Dictionary<int, string> numFmts = new Dictionary<int, string>();
			List<TFlxFormat> formats = new List<TFlxFormat>();
			List<int> sheetPos = new List<int>();
			List<string> sst = new List<string>();

			while (rd.Next() && rd.Id != 0x0A)
			{
				switch (rd.Id)
				{
					case 0x2F: ErrorHandler.ThrowException(XlsErr.ErrNotSupportedEncryption); break;
					case 0x22: FDates1904 = rd.Word(0) == 1; break;
					case 0x31:
						TFlxFont font = (TFlxFont)TFlxFormat.CreateStandard2007().Font.Clone();
						font.Size20 = rd.Word(0);
						font.Style = (rd.Word(6) >= 700 ? TFlxFontStyles.Bold : TFlxFontStyles.None) | ((rd.Word(2) & 2) != 0 ? TFlxFontStyles.Italic : TFlxFontStyles.None)
							| ((rd.Word(2) & 8) != 0 ? TFlxFontStyles.StrikeOut : TFlxFontStyles.None);
						font.Underline = rd.Byte(10) == 1 ? TFlxUnderline.Single : rd.Byte(10) == 2 ? TFlxUnderline.Double : TFlxUnderline.None;
						font.Color = rd.Word(4) >= 8 && rd.Word(4) < 64 ? TExcelColor.FromBiff8ColorIndex(rd.Word(4)) : TExcelColor.Automatic;
						font.Name = BiffString(rd, 14, false);
						fonts.Add(font);
						if (fonts.Count == 4) fonts.Add(font); //BIFF has no font 4.
						break;
					case 0x41E: numFmts[rd.Word(0)] = BiffString(rd, 2, true); break;
					case 0xE0:
						TFlxFormat xf = TFlxFormat.CreateStandard2007();
						if (rd.Word(0) < fonts.Count) xf.Font = (TFlxFont)fonts[rd.Word(0)].Clone();
						string fmt;
						if (numFmts.TryGetValue(rd.Word(2), out fmt)) xf.Format = fmt;
						else if (rd.Word(2) < BuiltInNumFmts.Length && BuiltInNumFmts[rd.Word(2)] != null) xf.Format = BuiltInNumFmts[rd.Word(2)];
						xf.IsStyle = (rd.Word(4) & 4) != 0;
						xf.HAlignment = (THFlxAlignment)(rd.Byte(6) & 7);
						xf.WrapText = (rd.Byte(6) & 8) != 0;
						xf.VAlignment = (TVFlxAlignment)((rd.Byte(6) >> 4) & 7);
						formats.Add(xf);
						break;
					case 0x85:
						TSheet sheet = NewSheet(FSheets.Count + 1);
						sheet.Name = BiffString(rd, 6, false);
						FSheets.Add(sheet);
						sheetPos.Add(BitConverter.ToInt32(rd.Data, rd.Start));
						break;
					case 0xFC:
						int count = BitConverter.ToInt32(rd.Data, rd.Start + 4);
						TSstReader sr = new TSstReader(rd.Continue(), 8);
						for (int i = 0; i < count; i++) sst.Add(sr.String(true));
						break;
				}
			}
			if (formats.Count > 0)
			{
				FFormats = formats;
				FFonts.Clear();
				foreach (TFlxFormat f in formats) AddFont(f.Font);
			}
			for (int i = 0; i < FSheets.Count; i++)
			{
				rd.Pos = sheetPos[i];
				ReadXlsSheet(rd, i + 1, sst);
			}
			FActiveSheet = FSheets.Count > 0 ? 1 : 0;
		}

		private void ReadXlsSheet(TBiffStream rd, int sheetIndex, List<string> sst)
		{
			TSheet sheet = FSheets[sheetIndex - 1];
			int formulaRow = 0, formulaCol = 0, formulaXF = 0;
			if (!rd.Next() || rd.Id != 0x809) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			while (rd.Next() && rd.Id != 0x0A)
			{
				int row = rd.Word(0) + 1, col = rd.Word(2) + 1;
				switch (rd.Id)
				{
					case 0x7D:
						for (int c = rd.Word(0) + 1; c <= Math.Min(rd.Word(2) + 1, FlxConsts.Max_Columns + 1); c++) sheet.ColWidths[c] = (rd.Word(8) & 1) != 0 ? 0 : rd.Word(4);
						break;
					case 0x208:
						int flags = BitConverter.ToInt32(rd.Data, rd.Start + 12);
						if ((flags & 0x20) != 0) sheet.RowHeights[row] = 0;
						else if ((flags & 0x40) != 0) sheet.RowHeights[row] = rd.Word(6) & 0x7FFF;
						break;
					case 0x203: SetCellValue(sheetIndex, row, col, BitConverter.ToDouble(rd.Data, rd.Start + 6), rd.Word(4)); break;
					case 0x27E: SetCellValue(sheetIndex, row, col, RkValue(BitConverter.ToUInt32(rd.Data, rd.Start + 6)), rd.Word(4)); break;
					case 0xBD:
						for (int k = 0; 4 + k * 6 + 6 <= rd.Length - 2; k++)
							SetCellValue(sheetIndex, row, col + k, RkValue(BitConverter.ToUInt32(rd.Data, rd.Start + 6 + k * 6)), rd.Word(4 + k * 6));
						break;
					case 0x201: SetCellValue(sheetIndex, row, col, null, rd.Word(4)); break;
					case 0xBE:
						for (int k = 0; 4 + k * 2 + 2 <= rd.Length - 2; k++) SetCellValue(sheetIndex, row, col + k, null, rd.Word(4 + k * 2));
						break;
					case 0xFD: SetCellValue(sheetIndex, row, col, sst[BitConverter.ToInt32(rd.Data, rd.Start + 6)], rd.Word(4)); break;
					case 0x204: SetCellValue(sheetIndex, row, col, BiffString(rd, 6, true), rd.Word(4)); break;
					case 0x205: SetCellValue(sheetIndex, row, col, rd.Byte(7) == 0 ? (object)(rd.Byte(6) != 0) : (TFlxFormulaErrorValue)rd.Byte(6), rd.Word(4)); break;
					case 0x06:
						object v = BitConverter.ToDouble(rd.Data, rd.Start + 6);
						if (rd.Word(12) == 0xFFFF)
						{
							switch (rd.Byte(6))
							{
								case 0: v = null; formulaRow = row; formulaCol = col; formulaXF = rd.Word(4); break;
								case 1: v = rd.Byte(8) != 0; break;
								case 2: v = (TFlxFormulaErrorValue)rd.Byte(8); break;
								default: v = string.Empty; break;
							}
						}
						SetCellValue(sheetIndex, row, col, v, rd.Word(4));
						break;
					case 0x207: SetCellValue(sheetIndex, formulaRow, formulaCol, BiffString(rd, 0, true), formulaXF); break;
					case 0xE5:
						for (int k = 0; k < rd.Word(0); k++)
							sheet.MergedCells.Add(new TXlsCellRange(rd.Word(2 + k * 8) + 1, rd.Word(6 + k * 8) + 1, rd.Word(4 + k * 8) + 1, rd.Word(8 + k * 8) + 1));
						break;
				}
			}
		}
	}
}
