/*
 * Converts a Pocket Excel stream, one record at a time, into Biff8 record objects.
 * TryReadBofHeader reads and checks the first five bytes and keeps them in _pendingHeader.
 * FinishSheet takes a one-byte record id, either from that header or from the stream, and sets the
 * fixed body size from GetRecordSize and the Biff8 code from ToRecordCode. AddFormat then reads
 * that body and turns it into Biff8 bytes through a Convert helper. Strings, font and sheet names
 * and formula tokens follow the fixed body and are read straight from the stream. The first BOF
 * sets _biffVersion, which selects between the Pxl1 and Pxl2 layouts.
 */
using System;
using System.IO;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	#region BiffRecordReader2
	/// <summary>
	/// Reads a Pocket Excel stream and converts its records into Biff8 records.
	/// </summary>
	internal class BiffRecordReader2 : SheetWriterBase
	{
		/// <summary>
		/// Source stream; every body and tail is read from its current position, so the order of
		/// reads must match the record layout.
		/// </summary>
		private Stream _stream;
		/// <summary>
		/// Stays SheetKind.None until the first BOF record sets Pxl1 or Pxl2, and it is never
		/// changed after that.
		/// </summary>
		private SheetKind _biffVersion;
		private ReadContext _context;
		/// <summary>
		/// Index given to the next FormatRecord; it starts at 233 and goes up by one for each
		/// format record.
		/// </summary>
		private int _formatIndex;
		private ExcelFile _excelFile;
		/// <summary>
		/// The five bytes read by TryReadBofHeader (id, then version and kind). FinishSheet and
		/// AddFormat use these bytes in place of stream bytes, and AddFormat then clears the field
		/// so they are used only once.
		/// </summary>
		private byte[] _pendingHeader;
		/// <summary>
		/// Length and consumed count captured at construction; the count then grows only through
		/// ReadBytes.
		/// </summary>
		private long _streamLength;
		private long _streamPosition;
		private BorderList _fontList;
		private FillPatternList _styleList;
		/// <summary>
		/// Base added through SharedStringTable2.SumIndex to every XF index read from cells, rows
		/// and columns.
		/// </summary>
		private int _xfBase;

		internal BiffRecordReader2(Stream stream, ReadContext context, PasswordHolder passwordHolder, SharedStringTable sst, IFlexCelFontList fontList, BorderList fonts, FillPatternList styles, ExcelFile excelFile, SharedStringTable2 strings, int xfBase, NamedRangeList names, VirtualCellReader cellReader)
			: base(sst, fontList, passwordHolder, excelFile.XlsBiffVersion, strings, names, cellReader, excelFile.GetContextInfo())
		{
			_stream = stream;
			_context = context;
			_formatIndex = 233;
			_excelFile = excelFile;
			_fontList = fonts;
			_styleList = styles;
			_streamLength = _stream.Length;
			_streamPosition = _stream.Position;
			_xfBase = xfBase;
		}

		internal override void SeekToSheetPart(int sheetIndex, WorkbookModel workbook)
		{
			long offset = workbook.GetBoundSheetStore().GetBoundSheets()[sheetIndex].GetStreamPosition();
			_stream.Seek(offset, SeekOrigin.Begin);
		}

		internal override bool HasNextRecord
		{
			get
			{
				// True once the bytes counted by ReadBytes reach the captured length; AddFormat
				// reads another header only while this is false.
				return _streamPosition >= _streamLength;
			}
		}

		public override ProtectionKind RecordFormat
		{
			get
			{
				return ProtectionKind.None;
			}
		}

		/// <summary>
		/// Reads exactly count bytes through ImageStreamUtil.ReadExact and adds them to
		/// _streamPosition, so any read that bypasses this helper goes uncounted.
		/// </summary>
		private void ReadBytes(Stream stream, byte[] buffer, int offset, int count)
		{
			ImageStreamUtil.ReadExact(stream, buffer, offset, count);
			_streamPosition += count;
		}

		internal bool TryReadBofHeader()
		{
			_pendingHeader = new byte[5];
			// Returns false without reading if fewer than five bytes remain.
			if (_stream.Length - _stream.Position < _pendingHeader.Length) return false;
			ReadBytes(_stream, _pendingHeader, 0, _pendingHeader.Length);
			// The id must be 9, and the version must be 9, 270 or 271; AddFormat later maps these
			// same version values to Pxl1 or Pxl2.
			if (_pendingHeader[0] != 9) return false;

			int version = ByteBufferHelper.ReadUInt16(_pendingHeader, 1);
			if (version != 9 && version != 271 && version != 270) return false;

			int kind = ByteBufferHelper.ReadUInt16(_pendingHeader, 3);
			// Only a header whose kind word is 5 is accepted.
			return kind == 5;
		}

		internal override void FinishSheet()
		{
			// With a pending header, its id byte is used and nothing is read, so the BOF id is not
			// consumed twice.
			if (_pendingHeader != null)
			{
				writeState.Data[0] = _pendingHeader[0];
				writeState.Data[1] = 0;
			}
			else
			{
				ReadBytes(_stream, writeState.Data, 0, 1);
				writeState.Data[1] = 0;
			}
			// The one-byte id selects the fixed body size first, and only then is it replaced by
			// the Biff8 code that the switch in AddFormat matches.
			writeState.Id = writeState.Data[0];

			writeState.Size = GetRecordSize((KeyCode)writeState.Id, _biffVersion);
			writeState.Id = (int)ToRecordCode((KeyCode)writeState.Id);
		}

		internal ReadContext GetContext()
		{
			return _context;
		}

		internal override BiffRecord CreateRecord()
		{
			// Always throws; records from this reader come only through AddFormat.
			ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
			return null;
		}

		internal override BiffRecord AddFormat(out int firstWord, bool keepRaw)
		{
			int recordId = writeState.Id;
			byte[] data = new byte[writeState.Size];
			if (_pendingHeader != null)
			{
				// The four bytes after the pending id become the BOF body, because GetRecordSize
				// gives 4 for BOF.
				Array.Copy(_pendingHeader, 1, data, 0, data.Length);
				_pendingHeader = null;
			}
			else
			{
				ReadBytes(_stream, data, 0, data.Length);
			}

			BiffRecord result = null;
			// When a password store is present, every record except id 9 is decrypted, using the
			// body's offset in the stream (current position minus body length).
			if (recordWriter.passwordStore != null && recordId != 9)
			{
				data = recordWriter.passwordStore.Decrypt(data, _stream.Position - data.Length, 0, data.Length, data.Length);
			}

			if (data.Length >= 2)
			{
				// The first two body bytes are returned little-endian, or 0 when the body has
				// fewer than two bytes.
				firstWord = BitConverter.ToUInt16(data, 0);
			}
			else
			{
				firstWord = 0;
			}

			switch (recordId)
			{
				case 2057:
					result = new BofRecord(2057, ConvertBof(data));
					// Only the first BOF fixes the variant: version 9 gives Pxl1, 270 or 271 give
					// Pxl2, and any other value throws.
					if (_biffVersion == SheetKind.None)
					{
						switch (ByteBufferHelper.ReadUInt16(data, 0))
						{
							case 9:
								_biffVersion = SheetKind.Pxl1;
								break;
							case 271:
							case 270:
								_biffVersion = SheetKind.Pxl2;
								break;
							default:
								ErrorHandler.ThrowException(XlsErr.ErrPxlIsInvalid);
								break;
						}
					}
					break;

				case 10:
					result = new EofRecord(10, ConvertEof(data));
					break;

				case 6:
					result = FormulaRecord.Read(formats, 6, ConvertFormula(data), null, sharedStrings);
					break;

				case 24:
					result = NameRecord.FromBytes(formats, 24, ConvertName(data), sharedStrings);
					break;

				case 29:
					result = new PaneRecord2(29, ConvertSelection(data));
					break;

				case 47:
					// A FilePass record throws instead of returning a record.
					ErrorHandler.ThrowException(XlsErr.ErrFileIsPasswordProtected);
					break;

				case 49:
					result = new FontEntry(49, ConvertFont(data), null);
					break;

				case 61:
					result = new WindowRecord(61, ConvertWindow1(data));
					break;

				case 65:
					result = new PaneRecord(65, ConvertPane(data));
					break;

				case 66:
					result = new CodePageRecord(recordId, data);
					break;

				case 85:
					result = new DefaultColumnWidthRecord(85, ConvertDefColWidth(data));
					break;

				case 133:
					result = new SheetInfo(0L, 0, ReadSheetName(data));
					break;

				case 513:
					// Cell records share one layout: byte 2 is passed first, and bytes 3-4 hold
					// the XF index.
					result = new BlankCell(data[2], GetCellXf(data));
					break;

				case 517:
					result = new BoolErrCell(data[2], GetCellXf(data), data[5], data[6]);
					break;

				case 515:
					// The double lies at offset 5, so the fixed Number body is 13 bytes (5 + 8).
					result = new NumberCell(data[2], GetCellXf(data), BitConverter.ToDouble(data, 5));
					break;

				case 519:
					// The string length is one byte in Pxl1 and a UInt16 in Pxl2; the characters
					// themselves follow in the stream.
					if (_biffVersion == SheetKind.Pxl1)
					{
						result = new StringRecord(ReadString(data[0]));
					}
					else
					{
						result = new StringRecord(ReadString(ByteBufferHelper.ReadUInt16(data, 0)));
					}
					break;

				case 224:
					result = new XfRecord(224, ConvertXf(data), _fontList, _styleList, null);
					// The base RecordSize counter goes up once for each XF record.
					RecordSize++;
					break;

				case 1054:
					result = new FormatRecord(ReadString(data[0]), _formatIndex);
					_formatIndex++;
					break;

				case 516:
					// The label's length is the UInt16 at offset 5, and its characters are read
					// from the stream after the 7-byte body.
					SharedStringCell labelCell = new SharedStringCell(data[2], GetCellXf(data), config, FontList, (TRichString)ReadString(ByteBufferHelper.ReadUInt16(data, 5)));
					result = labelCell;
					break;

				case 520:
					result = new RowRecord(520, ConvertRow(data), null);
					break;

				case 574:
					result = new SheetWindowRecord(574, ConvertWindow2(data));
					break;

				case 125:
					result = new ColumnInfoRecord(125, ConvertColInfo(data), null);
					break;

				case 549:
					result = new DefaultRowHeightRecord(549, ConvertDefRowHeight(data));
					break;

				case 140:
					result = new CountryRecord(recordId, data);
					break;

				default:
					// Any code not handled here is rejected.
					ErrorHandler.ThrowException(XlsErr.ErrPxlIsInvalid);
					break;
			}

			if (!HasNextRecord)
			{
				// While bytes remain, the next header is read at once. A following String record
				// (519) is allowed only after a formula-type result; otherwise reading throws.
				FinishSheet();
				int nextId = writeState.Id;
				if (nextId == 519 && !(result is FormulaRecord) && !(result is SharedFormulaRecord) && !(result is ArrayFormulaRecord) && !(result is RangeShiftRecord))
				{
					ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
				}
			}
			else
			{
				// At the end of the stream an EOF id with size 0 is set up, so the next call
				// returns an EofRecord without reading.
				writeState.Id = 10;
				writeState.Size = 0L;
			}

			return result;
		}

		private int GetCellXf(byte[] data)
		{
			return ReadXfIndex(data, 3);
		}

		private int ReadXfIndex(byte[] data, int pos)
		{
			return SharedStringTable2.SumIndex(ByteBufferHelper.ReadUInt16(data, pos), _xfBase);
		}

		private string ReadString(int length)
		{
			if (_biffVersion == SheetKind.Pxl1)
			{
				byte[] ascii = new byte[length];
				ReadBytes(_stream, ascii, 0, ascii.Length);
				return Encoding.ASCII.GetString(ascii, 0, ascii.Length);
			}

			byte[] unicode = new byte[length * 2];
			ReadBytes(_stream, unicode, 0, unicode.Length);
			return Encoding.Unicode.GetString(unicode, 0, unicode.Length);
		}

		private static byte GetColor(byte color)
		{
			if (color > 127) return 64;
			// Colours above 127 map to 64; the others are shifted by 8 and wrap at 128, so 0
			// becomes 8 and 120 becomes 0.
			return (byte)((color + 8) & 127);
		}

		/// <summary>
		/// Fills data from offset to its end with raw token bytes from the stream, converts them
		/// through RecordCipher using code page 1252, and returns the fixed prefix followed by the
		/// converted tokens. The converted length is written as a UInt16 at lengthPos, because it
		/// can differ from the raw length.
		/// </summary>
		private byte[] ConvertFormulaTokens(ReadContext context, Stream stream, byte[] data, int offset, int lengthPos)
		{
			ReadBytes(stream, data, offset, data.Length - offset);
			RecordCipher encoder = new RecordCipher();
			encoder.Convert(data, offset, data.Length, context, _biffVersion, Encoding.GetEncoding(1252));
			int size = encoder.get_Size();

			byte[] result = new byte[offset + size];
			Array.Copy(data, 0, result, 0, offset);
			encoder.WriteTo(result, offset);
			ByteBufferHelper.WriteUInt16(result, lengthPos, size);
			return result;
		}

		private static byte[] ConvertBof(byte[] data)
		{
			// A fixed 16-byte Biff8 BOF body in which only bytes 2-3 (the kind word) come from the
			// source.
			byte[] result = new byte[] { 0, 6, 0, 0, 211, 24, 205, 7, 0, 0, 0, 0, 6, 3, 0, 0 };
			result[2] = data[2];
			result[3] = data[3];
			return result;
		}

		private static byte[] ConvertEof(byte[] data)
		{
			return data;
		}

		private byte[] ConvertFormula(byte[] data)
		{
			// The buffer is sized as a 22-byte fixed part plus the raw token length read from
			// offset 14; for a length of 10, 10 token bytes are read into result[22..31].
			int formulaLength = ByteBufferHelper.ReadUInt16(data, 14);
			byte[] result = new byte[22 + formulaLength];
			Array.Copy(data, 0, result, 0, 3);
			ByteBufferHelper.WriteUInt16(result, 4, GetCellXf(data));
			// Eight bytes from source offset 5 go to offset 6, making room for the two-byte XF
			// index written at offset 4.
			Array.Copy(data, 5, result, 6, 8);
			// Only the flag bits in mask 91 are kept.
			result[14] = (byte)(data[13] & 91);
			result = ConvertFormulaTokens(GetContext(), _stream, result, 22, 20);
			return result;
		}

		private string ReadSheetName(byte[] data)
		{
			return ReadString(data[1]);
		}

		private byte[] ConvertFont(byte[] data)
		{
			// The last fixed byte is the name length. The result drops that byte and appends the
			// encoded name in its place, which is why the name is written at data.Length - 1.
			string name = ReadString(data[data.Length - 1]);
			XlsString fontName = new XlsString(ScopeKind.ByteLength, name, null, true);
			byte[] result = new byte[data.Length + fontName.GetByteCount() - 1];
			Array.Copy(data, 0, result, 0, data.Length);
			ByteBufferHelper.WriteUInt16(result, 4, GetColor(data[4]));
			fontName.WriteTo(result, data.Length - 1, false);
			return result;
		}

		private byte[] ConvertXf(byte[] data)
		{
			byte[] result = new byte[20];
			Array.Copy(data, 0, result, 0, 2);

			// Pxl1 fields sit two bytes later than Pxl2 fields from offset 2 on, except the fill
			// byte at offset 14.
			int shift = _biffVersion == SheetKind.Pxl1 ? 2 : 0;
			int numberFormat = ByteBufferHelper.ReadUInt16(data, 2 + shift);
			ByteBufferHelper.WriteUInt16(result, 2, numberFormat);
			result[4] = 1;
			result[9] = 252;

			byte alignment = data[10 + shift];
			// Vertical alignment (bits 4-5) is decreased by one modulo 4, so 1 becomes 0 and 0
			// becomes 3; horizontal alignment keeps the low nibble.
			byte vAlign = (byte)((((alignment >> 4) & 3) - 1) & 3);
			result[6] = (byte)((alignment & 15) | (vAlign << 4));

			// A fill byte of 255 gives the 192 fill value; any other value sets byte 17 to 4 and
			// puts its mapped colour, with bit 7 set, in byte 18.
			if (data[14] != 255)
			{
				result[17] = 4;
				result[18] = (byte)(GetColor(data[14]) | 128);
			}
			else
			{
				result[18] = 192;
			}
			result[19] = 32;

			// Pxl2 packs two mapped 7-bit colours into each word, from bytes 16-19; Pxl1 has no
			// such bytes and writes a constant to both words.
			if (_biffVersion != SheetKind.Pxl2)
			{
				ByteBufferHelper.WriteUInt16(result, 14, 8256);
				ByteBufferHelper.WriteUInt16(result, 12, 8256);
			}
			else
			{
				ByteBufferHelper.WriteUInt16(result, 14, (GetColor(data[18]) << 7) | GetColor(data[16]));
				ByteBufferHelper.WriteUInt16(result, 12, (GetColor(data[19]) << 7) | GetColor(data[17]));
			}

			// Source flag bits 1 and 3 are mapped into result byte 10, and bits 0 and 2 into byte
			// 11.
			byte flags = data[11 + shift];
			if ((flags & 2) != 0) result[10] = 1;
			if ((flags & 8) != 0) result[10] |= 16;
			if ((flags & 1) != 0) result[11] |= 1;
			if ((flags & 4) != 0) result[11] |= 16;

			return result;
		}

		private byte[] ConvertRow(byte[] data)
		{
			byte[] result = new byte[20];
			Array.Copy(data, 0, result, 0, 2);
			if (_biffVersion == SheetKind.Pxl1)
			{
				// Pxl1 row heights are scaled by FlxConsts.RowMult, while Pxl2 heights are copied
				// as they are.
				ByteBufferHelper.WriteUInt16(result, 6, ByteBufferHelper.ReadUInt16(data, 2) * FlxConsts.RowMult);
			}
			else
			{
				Array.Copy(data, 2, result, 6, 2);
			}

			result[12] = 192;
			// Byte 12 always gets 192, and bit 0 of source byte 4 adds 96.
			if ((data[4] & 1) != 0) result[12] |= 96;

			Array.Copy(data, 6, result, 18, 2);
			// Overwrites the bytes just copied with the XF index after the base is applied.
			ByteBufferHelper.WriteUInt16(result, 18, ReadXfIndex(data, 6));
			return result;
		}

		private static byte[] ConvertWindow1(byte[] data)
		{
			byte[] result = new byte[18];
			// Only source bytes 2-3 are kept, at offset 10; the remaining fields are fixed values.
			Array.Copy(data, 2, result, 10, 2);
			result[8] |= 56;
			result[16] = 88;
			result[17] = 2;
			return result;
		}

		private static byte[] ConvertWindow2(byte[] data)
		{
			byte[] result = new byte[18];
			Array.Copy(data, 0, result, 2, 3);
			// Only the Pxl2 body (5 bytes) carries the extra flag bytes 3 and 4.
			if (data.Length > 3)
			{
				if ((data[3] & 8) != 0) result[0] |= 8;
				if ((data[4] & 1) != 0) result[1] |= 1;
			}
			result[0] |= 182;
			return result;
		}

		private static byte[] ConvertPane(byte[] data)
		{
			byte[] result = new byte[10];
			// The nine source bytes are copied as they are, and the tenth byte stays zero.
			Array.Copy(data, 0, result, 0, 9);
			return result;
		}

		private static byte[] ConvertSelection(byte[] data)
		{
			// Rearranges the 9-byte source into a 15-byte layout; bytes 0 and 7 get fixed values
			// and the rest are moved from the source offsets below.
			byte[] result = new byte[15];
			result[0] = 3;
			Array.Copy(data, 6, result, 1, 2);
			Array.Copy(data, 8, result, 3, 1);
			result[7] = 1;
			Array.Copy(data, 0, result, 9, 2);
			Array.Copy(data, 3, result, 11, 2);
			Array.Copy(data, 2, result, 13, 1);
			Array.Copy(data, 5, result, 14, 1);
			return result;
		}

		private byte[] ConvertColInfo(byte[] data)
		{
			byte[] result = new byte[12];
			if (_biffVersion == SheetKind.Pxl1)
			{
				// In Pxl1 the same two bytes fill both 0-1 and 2-3. The width keeps its low 14
				// bits and is scaled, and bit 6 of byte 3 becomes byte 8.
				Array.Copy(data, 0, result, 0, 2);
				Array.Copy(data, 0, result, 2, 2);
				Array.Copy(GetColWidth(ByteBufferHelper.ReadUInt16(data, 2) & 16383), 0, result, 4, 2);
				ByteBufferHelper.WriteUInt16(result, 6, ReadXfIndex(data, 4));
				result[8] = (byte)((data[3] & 64) >> 6);
			}
			else
			{
				Array.Copy(data, 0, result, 0, 6);
				ByteBufferHelper.WriteUInt16(result, 6, ReadXfIndex(data, 6));
				result[8] = (byte)(data[8] & 1);
			}
			return result;
		}

		private byte[] GetColWidth(int width)
		{
			if (_biffVersion == SheetKind.Pxl1)
			{
				// Pxl1 widths are multiplied by ExcelMetrics.ColMult; the cast to ushort keeps
				// only the low 16 bits.
				return BitConverter.GetBytes((ushort)(width * ExcelMetrics.ColMult(_excelFile)));
			}
			return BitConverter.GetBytes((ushort)width);
		}

		private static byte[] ConvertDefColWidth(byte[] data)
		{
			byte[] result = new byte[2];
			// Only source byte 3 is kept, as the low byte.
			result[0] = data[3];
			return result;
		}

		private static byte[] ConvertDefRowHeight(byte[] data)
		{
			byte[] result = new byte[4];
			Array.Copy(data, 2, result, 2, 2);
			// Bit 0 of the source becomes the value 2 in byte 0; the height bytes 2-3 are copied
			// as they are.
			if ((data[0] & 1) != 0) result[0] = 2;
			return result;
		}

		/// <summary>
		/// Reads a name of data[lengthPos] characters. Pxl1 gives one byte per character. Pxl2
		/// reads UTF-16 and returns it whole only when some high byte is non-zero; otherwise it
		/// packs the low bytes, so "AB" becomes 2 bytes and wide stays false.
		/// </summary>
		private byte[] ReadNameChars(byte[] data, int lengthPos, out bool wide)
		{
			wide = false;
			int count = data[lengthPos];
			if (_biffVersion == SheetKind.Pxl1)
			{
				byte[] chars = new byte[count];
				ReadBytes(_stream, chars, 0, chars.Length);
				return chars;
			}

			byte[] unicode = new byte[count * 2];
			ReadBytes(_stream, unicode, 0, unicode.Length);
			for (int i = 0; i < count; i++)
			{
				if (unicode[i * 2 + 1] != 0)
				{
					wide = true;
					break;
				}
			}
			if (wide) return unicode;

			byte[] compressed = new byte[count];
			for (int i = 0; i < count; i++)
			{
				compressed[i] = unicode[i * 2];
			}
			return compressed;
		}

		private byte[] ConvertName(byte[] data)
		{
			// In Pxl2 the length fields sit two bytes later, matching its 7-byte fixed body
			// against 5 for Pxl1.
			int shift = _biffVersion == SheetKind.Pxl2 ? 2 : 0;
			int size = 14;
			bool wide;
			byte[] name = ReadNameChars(data, shift, out wide);
			size += name.Length;
			// Total size is a 15-byte fixed part plus the name bytes plus the formula length from
			// offset shift + 1, so the tokens exactly fill the tail.
			size += ByteBufferHelper.ReadUInt16(data, shift + 1) + 1;

			byte[] result = new byte[size];
			if (_biffVersion != SheetKind.Pxl1)
			{
				result[0] = (byte)(data[0] & 1);
			}
			Array.Copy(data, shift, result, 3, 5);
			Array.Copy(data, shift + 3, result, 8, 2);
			// A value of 65535 in the word copied to offset 8 clears bytes 6-9.
			if (ByteBufferHelper.ReadUInt16(data, shift + 3) == 65535)
			{
				Array.Clear(result, 6, 4);
			}
			if (wide) result[14] = 1;
			Array.Copy(name, 0, result, 15, name.Length);

			// The tokens go after the name, and their converted length is written at offset 4.
			result = ConvertFormulaTokens(GetContext(), _stream, result, 15 + name.Length, 4);
			return result;
		}

		/// <summary>
		/// Gives only the fixed body size for each code; strings, names and tokens are read
		/// separately. Name, ColInfo and Window2 are longer in Pxl2, and any unknown code throws.
		/// </summary>
		internal static int GetRecordSize(KeyCode code, SheetKind version)
		{
			switch (code)
			{
				case KeyCode.Blank: return 5;
				case KeyCode.Number: return 13;
				case KeyCode.Label: return 7;
				case KeyCode.BoolErr: return 7;
				case KeyCode.Formula: return 16;
				case KeyCode.String: return 2;
				case KeyCode.Row: return 8;
				case KeyCode.Bof: return 4;
				case KeyCode.Eof: return 0;
				case KeyCode.Name: return version == SheetKind.Pxl2 ? 7 : 5;
				case KeyCode.Selection: return 9;
				case KeyCode.Format: return 1;
				case KeyCode.DefaultRowHeight: return 4;
				case KeyCode.FilePass: return 14;
				case KeyCode.Font: return 15;
				case KeyCode.BoundSheet: return 2;
				case KeyCode.ColInfo: return version == SheetKind.Pxl2 ? 9 : 6;
				case KeyCode.DefColWidth: return 6;
				case KeyCode.Pane: return 9;
				case KeyCode.Window1: return 4;
				case KeyCode.Window2: return version == SheetKind.Pxl2 ? 5 : 3;
				case KeyCode.Xf: return 22;
				case KeyCode.CodePage: return 2;
				case KeyCode.Country: return 4;
			}

			ErrorHandler.ThrowException(XlsErr.ErrPxlIsInvalidToken, (int)code);
			return -1;
		}

		/// <summary>
		/// Maps each Pocket Excel code to its Biff8 token kind, and throws for any code not listed.
		/// </summary>
		internal static TokenKind ToRecordCode(KeyCode code)
		{
			switch (code)
			{
				case KeyCode.Blank: return TokenKind.Blank;
				case KeyCode.Number: return TokenKind.Number;
				case KeyCode.Label: return TokenKind.Label;
				case KeyCode.BoolErr: return TokenKind.BoolErr;
				case KeyCode.Formula: return TokenKind.Formula;
				case KeyCode.String: return TokenKind.String;
				case KeyCode.Row: return TokenKind.Row;
				case KeyCode.Bof: return TokenKind.Bof;
				case KeyCode.Eof: return TokenKind.Eof;
				case KeyCode.Name: return TokenKind.Name;
				case KeyCode.Selection: return TokenKind.Selection;
				case KeyCode.Format: return TokenKind.Format;
				case KeyCode.DefaultRowHeight: return TokenKind.DefaultRowHeight;
				case KeyCode.FilePass: return TokenKind.FilePass;
				case KeyCode.Font: return TokenKind.Font;
				case KeyCode.BoundSheet: return TokenKind.BoundSheet;
				case KeyCode.ColInfo: return TokenKind.ColInfo;
				case KeyCode.DefColWidth: return TokenKind.DefColWidth;
				case KeyCode.Pane: return TokenKind.Pane;
				case KeyCode.Window1: return TokenKind.Window1;
				case KeyCode.Window2: return TokenKind.Window2;
				case KeyCode.Xf: return TokenKind.Xf;
				case KeyCode.CodePage: return TokenKind.CodePage;
				case KeyCode.Country: return TokenKind.Country;
			}

			ErrorHandler.ThrowException(XlsErr.ErrPxlIsInvalidToken, (int)code);
			return TokenKind.Eof;
		}
	}
	#endregion
}
