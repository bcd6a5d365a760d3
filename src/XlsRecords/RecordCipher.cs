using System;
using System.Collections.Generic;
using System.Text;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Converts formula tokens between Pocket Excel and BIFF8. Pocket Excel references keep their relative flags in the
	/// row and a byte column, BIFF8 ones a column word with the flags; Pocket Excel names keep 12 bytes of padding that
	/// BIFF8 names don't, and strings change their form. The jumps of IF, CHOOSE and skips follow the tokens to their
	/// new positions.
	/// </summary>
	internal class RecordCipher
	{
		private const int AttrIf = 0x02;
		private const int AttrChoose = 0x04;
		private const int AttrSkip = 0x08;
		private const int MaxPxlRow = 0x3FFF;
		private const int MaxPxlColumn = 0xFF;

		/// <summary>
		/// Holds the output of the last conversion; each run starts it over.
		/// </summary>
		private readonly List<byte> tokens = new List<byte>();

		[System.Runtime.CompilerServices.SpecialName]
		internal int get_Size()
		{
			return tokens.Count;
		}

		/// <summary>
		/// Converts the Pocket Excel tokens between start and end into BIFF8 tokens.
		/// </summary>
		internal void Convert(byte[] data, int start, int end, ReadContext context, SheetKind version, Encoding encoding)
		{
			string error = Run(data, start, end, true, version, encoding);
			if (error != null) ErrorHandler.ThrowException(XlsErr.ErrPxlIsInvalidToken, error);
		}

		/// <summary>
		/// Converts BIFF8 tokens from start into Pocket Excel tokens. Returns null when all of them have a Pocket Excel
		/// form, or what has none.
		/// </summary>
		internal string ConvertToPxl(byte[] data, int start, ExternSheetTable externSheets)
		{
			return Run(data, start, data.Length, false, SheetKind.Pxl2, null);
		}

		internal void WriteTo(byte[] target, int offset)
		{
			tokens.CopyTo(target, offset);
		}

		internal void CopyTo(byte[] target, int offset)
		{
			WriteTo(target, offset);
		}

		private string Run(byte[] data, int start, int end, bool toBiff8, SheetKind version, Encoding encoding)
		{
			tokens.Clear();
			Dictionary<int, int> newPositions = new Dictionary<int, int>();
			List<int[]> jumps = new List<int[]>(); //new position of the jump word, new position it counts from, old target, bytes the jump leaves out.
			int pos = start;
			while (pos < end)
			{
				// Every old token start is mapped to its new offset, so the jumps can be reset
				// once all sizes are known.
				newPositions[pos] = tokens.Count;
				int token = data[pos];
				// Tokens from 0x20 carry a class in bits 5 and 6, and folding them gives one case
				// per kind. Example: 0x44 and 0x64 both become 0x24.
				int baseToken = token < 0x20 ? token : (token & 0x1F) | 0x20;
				tokens.Add((byte)token);
				pos++;
				switch (baseToken)
				{
					case 0x01: case 0x02: Copy(data, ref pos, 4); break;
					case 0x17:
						if (toBiff8) ReadPxlString(data, ref pos, version, encoding);
						else ReadBiff8String(data, ref pos);
						break;
					case 0x19: ConvertAttr(data, ref pos, jumps); break;
					case 0x1C: case 0x1D: Copy(data, ref pos, 1); break;
					case 0x1E: Copy(data, ref pos, 2); break;
					case 0x1F: Copy(data, ref pos, 8); break;
					case 0x20: Copy(data, ref pos, 7); break;
					case 0x21: Copy(data, ref pos, 2); break;
					case 0x22: Copy(data, ref pos, 3); break;
					case 0x23:
						Copy(data, ref pos, 2);
						if (toBiff8)
						{
							// BIFF8 names have a zero word after the index where Pocket Excel has
							// 12 padding bytes, so the padding is skipped.
							AddWord(0);
							pos += 12;
						}
						else
						{
							// Going the other way, the 12 padding bytes are added and the BIFF8
							// zero word is skipped.
							tokens.AddRange(new byte[12]);
							pos += 2;
						}
						break;
					case 0x24: case 0x2A: case 0x2C:
						if (toBiff8) ReadPxlRef(data, ref pos);
						else if (!ReadBiff8Ref(data, ref pos)) return "reference out of the Pocket Excel sheet";
						break;
					case 0x25: case 0x2B: case 0x2D:
						if (toBiff8) ReadPxlArea(data, ref pos);
						else if (!ReadBiff8Area(data, ref pos)) return "range out of the Pocket Excel sheet";
						break;
					case 0x26: case 0x27: case 0x28: Copy(data, ref pos, 6); break;
					case 0x29: Copy(data, ref pos, 2); break;
					default:
						// Tokens 0x03 to 0x16 have no data after them. Any other unknown token
						// stops the conversion and reports its code.
						if (token < 0x03 || token > 0x16) return "token 0x" + token.ToString("X2");
						break;
				}
			}
			// The end position is mapped too, so a jump to just past the last token resolves.
			newPositions[pos] = tokens.Count;

			foreach (int[] jump in jumps)
			{
				int target;
				if (!newPositions.TryGetValue(jump[2], out target)) return "jump into a token";
				// Example: a skip of 6 whose token ends at old offset 10 targets 17. If the token
				// now ends at 8 and 17 maps to 14, the word becomes 14 - 8 - 1 = 5.
				SetWord(jump[0], target - jump[1] - jump[3]);
			}
			return null;
		}

		private void Copy(byte[] data, ref int pos, int count)
		{
			for (int i = 0; i < count; i++) tokens.Add(data[pos + i]);
			pos += count;
		}

		private void AddWord(int value)
		{
			tokens.Add((byte)value);
			tokens.Add((byte)(value >> 8));
		}

		private void SetWord(int newPos, int value)
		{
			tokens[newPos] = (byte)value;
			tokens[newPos + 1] = (byte)(value >> 8);
		}

		/// <summary>Row word with the relative flags in bits 14 and 15, column byte; to row word and column word with the flags.</summary>
		private void ReadPxlRef(byte[] data, ref int pos)
		{
			// Example: row word 0xC005 with column 3 becomes row 5 and column word 0xC003.
			int row = BitConverter.ToUInt16(data, pos);
			AddWord(row & 0x3FFF);
			AddWord(data[pos + 2] | (row & 0xC000));
			pos += 3;
		}

		private void ReadPxlArea(byte[] data, ref int pos)
		{
			int firstRow = BitConverter.ToUInt16(data, pos);
			int lastRow = BitConverter.ToUInt16(data, pos + 2);
			AddWord(firstRow & 0x3FFF);
			AddWord(lastRow & 0x3FFF);
			AddWord(data[pos + 4] | (firstRow & 0xC000));
			AddWord(data[pos + 5] | (lastRow & 0xC000));
			pos += 6;
		}

		/// <summary>
		/// Rows above 0x3FFF or columns above 0xFF, tested with the flags masked off, give false.
		/// By then pos has already moved past the reference.
		/// </summary>
		private bool ReadBiff8Ref(byte[] data, ref int pos)
		{
			int row = BitConverter.ToUInt16(data, pos);
			int col = BitConverter.ToUInt16(data, pos + 2);
			pos += 4;
			if (row > MaxPxlRow || (col & 0x3FFF) > MaxPxlColumn) return false;
			AddWord(row | (col & 0xC000));
			tokens.Add((byte)col);
			return true;
		}

		private bool ReadBiff8Area(byte[] data, ref int pos)
		{
			int firstRow = BitConverter.ToUInt16(data, pos);
			int lastRow = BitConverter.ToUInt16(data, pos + 2);
			int firstCol = BitConverter.ToUInt16(data, pos + 4);
			int lastCol = BitConverter.ToUInt16(data, pos + 6);
			pos += 8;
			if (lastRow > MaxPxlRow || (lastCol & 0x3FFF) > MaxPxlColumn || firstRow > MaxPxlRow || (firstCol & 0x3FFF) > MaxPxlColumn) return false;
			AddWord(firstRow | (firstCol & 0xC000));
			AddWord(lastRow | (lastCol & 0xC000));
			tokens.Add((byte)firstCol);
			tokens.Add((byte)lastCol);
			return true;
		}

		/// <summary>Character count and the characters (8 bit in version 1, Unicode after it); to a BIFF8 Unicode string.</summary>
		private void ReadPxlString(byte[] data, ref int pos, SheetKind version, Encoding encoding)
		{
			int count = data[pos];
			pos++;
			string text;
			if (version == SheetKind.Pxl1)
			{
				text = encoding.GetString(data, pos, count);
				pos += count;
			}
			else
			{
				text = Encoding.Unicode.GetString(data, pos, count * 2);
				pos += count * 2;
			}
			// The BIFF8 form is the character count, options byte 1 for Unicode, then the UTF-16
			// text.
			tokens.Add((byte)text.Length);
			tokens.Add(1);
			tokens.AddRange(Encoding.Unicode.GetBytes(text));
		}

		/// <summary>BIFF8 string (count, options, 8 bit or Unicode characters); to a Pocket Excel 2 string (count, Unicode characters).</summary>
		private void ReadBiff8String(byte[] data, ref int pos)
		{
			int count = data[pos];
			bool unicode = (data[pos + 1] & 1) != 0;
			pos += 2;
			string text;
			if (unicode)
			{
				text = Encoding.Unicode.GetString(data, pos, count * 2);
				pos += count * 2;
			}
			else
			{
				// 8-bit BIFF8 text is read with code page 1252, whatever encoding the caller has.
				text = Encoding.GetEncoding(1252).GetString(data, pos, count);
				pos += count;
			}
			tokens.Add((byte)text.Length);
			tokens.AddRange(Encoding.Unicode.GetBytes(text));
		}

		/// <summary>
		/// Copies an attribute token. The jumps of IF and skips count bytes from the end of the token, the ones of CHOOSE
		/// from the start of its jump table: they are set again when the new positions are known.
		/// </summary>
		private void ConvertAttr(byte[] data, ref int pos, List<int[]> jumps)
		{
			int options = data[pos];
			int value = BitConverter.ToUInt16(data, pos + 1);
			// The jump word comes after the options byte of the token.
			int wordPos = tokens.Count + 1;
			Copy(data, ref pos, 3);
			if ((options & AttrChoose) != 0)
			{
				int oldTableStart = pos;
				int newTableStart = tokens.Count;
				// value is the count of choices. The table has value + 1 entries, each counted
				// from the table start.
				for (int i = 0; i <= value; i++)
				{
					int entry = BitConverter.ToUInt16(data, pos);
					jumps.Add(new int[] { tokens.Count, newTableStart, oldTableStart + entry, 0 });
					Copy(data, ref pos, 2);
				}
				return;
			}
			// IF targets count from the end of the token. Skips point one byte further, and that
			// byte is kept out of the new word.
			if ((options & AttrIf) != 0) jumps.Add(new int[] { wordPos, tokens.Count, pos + value, 0 });
			else if ((options & AttrSkip) != 0) jumps.Add(new int[] { wordPos, tokens.Count, pos + value + 1, 1 });
		}
	}
}
