/*
 * Holds one sub-record as a two-byte kind, an optional head byte array, a parsed formula and an
 * optional tail byte array, and writes them back in that order. GetSize and WriteTo use the same
 * layout, and FixHeadSize rewrites the first two head bytes just before each write so they match
 * the current formula. The Apply methods hand the parsed formula to FormulaTools so its references
 * follow sheet changes. GetCellRange reads the last formula token as the linked cell or range.
 * Callers read and change the tail through byte offsets.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	internal class ObjectRecord: RecordPayload
	{
		#region Variables
		/// <summary>
		/// Written as the first two bytes of the payload, and returned by GetRecordId, which
		/// ObjectRecordList uses as this payload's key.
		/// </summary>
		protected CellFormatKind RecordId;
		private FormulaTokens fObj1;
		/// <summary>
		/// Head and tail may be null; a null array adds nothing to the size and is not written, and
		/// when both are null IsEmpty is true.
		/// </summary>
		private byte[] fHead;
		private byte[] fTail;
		#endregion

		#region Public Methods
		#region Constructors
		public ObjectRecord(CellFormatKind type,  FormulaTokens obj1, byte[] head, byte[] tail)
		{
			RecordId = type;
			fHead = head;
			fTail = tail;
			fObj1 = obj1;
		}
		#endregion

		#region IRecord Implementation

		/// <summary>
		/// position is this payload's offset from the start of the enclosing record's data.
		/// FixHeadSize must run before the head is written because it patches the head's first two
		/// bytes.
		/// </summary>
		internal override void WriteTo(IBinaryWriter stream, RecordWriteContext context, int position)
		{
			stream.WriteUInt16((ushort)RecordId);

			FixHeadSize(position);
			if (fHead != null) stream.Write(fHead, fHead.Length);
			fObj1.WriteFormula(stream, context);
			if (fTail != null) stream.Write(fTail, fTail.Length);

		}

		/// <summary>
		/// The 2 counts the kind that WriteTo writes first; e.g. a 2-byte head, a 10-byte formula
		/// and a 14-byte tail give 28.
		/// </summary>
		internal override int GetSize()
		{
			int a = fHead == null? 0 : fHead.Length;
			int b = fTail == null? 0: fTail.Length;
			return 2 + a + b + fObj1.GetSize();
		}

		/// <summary>
		/// Both byte arrays are copied, so flag changes made through the copy's tail do not reach
		/// this instance; the formula goes through its own Clone.
		/// </summary>
		internal override RecordPayload Clone()
		{
			byte[] newFHead = null;
			if (fHead != null) newFHead = (byte[])fHead.Clone();
			byte[] newFTail = null;
			if (fTail != null) newFTail = (byte[])fTail.Clone();

			return new ObjectRecord(RecordId, fObj1.Clone(), newFHead, newFTail); 
		}

		#endregion


		
		#region Obj

		internal ParsedTokens GetParsedFormula()
		{
			return fObj1.GetFormula();
		}
		#endregion

		#region IMergeable Members

		public override CellFormatKind GetRecordId()
		{
			return RecordId;
		}

    /// <summary>
    /// True only for a combobox_xl5 payload whose tail has at least 6 bytes, with bit 0 of tail
    /// byte 4 set and tail byte 5 equal to 3. IsDropDownList is the same test but accepts any
    /// nonzero byte 5, so every fixed drop-down also counts as a drop-down list.
    /// </summary>
    internal bool IsFixedDropDown()
    {
			if (RecordId != CellFormatKind.combobox_xl5) return false;

			if (fTail == null) return false;
			int baseOff = 4;
			if (fTail.Length < baseOff + 2) return false;
				
			bool DefaultIcon = (fTail[baseOff] & 0x1) != 0;
			int ObjType = fTail[baseOff + 1];
			return DefaultIcon && ObjType == 3;
    }

    internal bool IsDropDownList()
    {
			if (RecordId != CellFormatKind.combobox_xl5) return false;

			if (fTail == null) return false;
			int baseOff = 4;
			if (fTail.Length < baseOff + 2) return false;
				
			bool DefaultIcon = (fTail[baseOff] & 0x1) != 0;
			int ObjType = fTail[baseOff + 1];
			return DefaultIcon && ObjType != 0;
    }

		/// <summary>
		/// Each Apply method passes the parsed formula to FormulaTools; the result is not stored
		/// back, so any change happens inside the returned tokens. ObjectRecordList calls these for
		/// every payload it holds.
		/// </summary>
		internal override void ApplyToSheet(int FirstRow, int Offset, ObjectLinkInfo LinkInfo)
		{
			FormulaTools.AdjustRangeForInsert(GetParsedFormula(), new TXlsCellRange(0, 0, -1, -1), -1, -1, 0, 0, FirstRow, Offset, LinkInfo, true, null);
		}

		internal override void ApplyToRange(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
			FormulaTools.AdjustRangeForInsert(GetParsedFormula(), cellRange, -1, -1, rowCount, columnCount, 0, 0, link, true, null);
		}

		internal override void ApplyToRangeCells(TXlsCellRange cellRange, int rowCount, int columnCount, ObjectLinkInfo link)
		{
			FormulaTools.AdjustRangeForDelete(GetParsedFormula(), cellRange, -1, -1, rowCount, columnCount, link, null);
		}

		internal override void ApplyToAll(ObjectLinkInfo link)
		{
			FormulaTools.AdjustAllFormulasForSheet(GetParsedFormula(), link);
		}

		internal override void ApplyNotice(ChangeNotice notice)
		{
			FormulaTools.ShiftFormulaRows(GetParsedFormula(), notice);
		}


		/// <summary>
		/// Offsets index into the tail, not the whole payload; callers must make sure the tail
		/// exists and has two bytes at Offset.
		/// </summary>
		internal int ReadDataInt(int Offset)
		{
			return ByteBufferHelper.ReadUInt16(fTail, Offset);
		}

		internal void WriteDataInt(int Offset, int value)
		{
			ByteBufferHelper.WriteUInt16(fTail, Offset, value);
		}

		/// <summary>
		/// Sets or clears only the bits of flag in the 16-bit value at Offset; e.g. 0x0009 with
		/// flag 0x0008 becomes 0x0001 when isSet is false.
		/// </summary>
		internal void SetDataFlag(int Offset, int flag, bool isSet)
		{
			if (isSet)
			{
				ByteBufferHelper.WriteUInt16(fTail, Offset, ByteBufferHelper.ReadUInt16(fTail, Offset) | flag);
			}
			else
			{
				ByteBufferHelper.WriteUInt16(fTail, Offset, ByteBufferHelper.ReadUInt16(fTail, Offset) & ~flag);

			}
		}

		internal TCellAddress GetTopLeftAddress(ExcelFile xls)
		{
			TCellAddressRange ret = GetCellRange(xls);
			if (ret == null) return null;

			return ret.TopLeft;
		}



		/// <summary>
		/// Looks only at the final formula token. OffsetReference and OffsetAreaReference carry a
		/// sheet, resolved to a name, and give null when its number is outside 1..SheetCount.
		/// CellReference and AreaReference give addresses without a sheet. Stored rows and columns
		/// are 0-based, so row 0, column 2 becomes row 1, column 3. Any other final token gives
		/// null.
		/// </summary>
		internal TCellAddressRange GetCellRange(ExcelFile xls)
		{
			GetParsedFormula().RewindToEnd();
			FormulaNode a = GetParsedFormula().MovePrevious();

			OffsetReference oDataVal = a as OffsetReference;
			if (oDataVal != null)
			{
				string tab; int tabNum; int lastTab;
				oDataVal.ResolveExternal(xls, out tab, out tabNum, out lastTab);
				if (tabNum> 0 && tabNum <= xls.SheetCount)
				{
					string sheetName = xls.GetSheetName(tabNum);
					// A single cell still yields a range whose two corners are the same address.
					return new TCellAddressRange(new TCellAddress(sheetName,  oDataVal.row + 1, oDataVal.column + 1, oDataVal.rowRelative, oDataVal.columnRelative), new TCellAddress(sheetName, oDataVal.row + 1, oDataVal.column + 1, oDataVal.rowRelative, oDataVal.columnRelative));
				}
				return null; 
			}
			
			OffsetAreaReference oChkBox = a as OffsetAreaReference;
			if (oChkBox != null)
			{
				string tab; int tabNum; int lastTab;
				oChkBox.ResolveExternal(xls, out tab, out tabNum, out lastTab);
				if (tabNum> 0 && tabNum <= xls.SheetCount)
				{
					string sheetName = xls.GetSheetName(tabNum);
					return new TCellAddressRange(new TCellAddress(sheetName,  oChkBox.firstRow + 1, oChkBox.firstColumn + 1, oChkBox.firstRowRelative, oChkBox.firstColumnRelative), new TCellAddress(sheetName,  oChkBox.secondRow + 1, oChkBox.secondColumn + 1, oChkBox.secondRowRelative, oChkBox.secondColumnRelative));
				}
				return null;
			}

			Support.CellReference oFmCtl = a as Support.CellReference;
			if (oFmCtl != null)
			{
				return new TCellAddressRange(new TCellAddress(oFmCtl.row + 1, oFmCtl.column + 1, oFmCtl.rowRelative, oFmCtl.columnRelative), new TCellAddress(oFmCtl.row + 1, oFmCtl.column + 1, oFmCtl.rowRelative, oFmCtl.columnRelative));
			}

			AreaReference oChkBox2 = a as AreaReference;
			if (oChkBox2 != null)
			{
				return new TCellAddressRange(new TCellAddress(oChkBox2.firstRow + 1, oChkBox2.firstColumn + 1, oChkBox2.firstRowRelative, oChkBox2.firstColumnRelative), new TCellAddress(oChkBox2.secondRow + 1, oChkBox2.secondColumn + 1, oChkBox2.secondRowRelative, oChkBox2.secondColumnRelative));
			}

			return null;
		}
		
		internal void SetParsedFormula(ParsedTokens value)
		{
			fObj1.SetFormula(value);
		}


		/// <summary>
		/// nCmoSize is the payload's start offset passed down from WriteTo. For picture_XL5 the
		/// head gets the formula size plus tail length; for combobox_xl5 it gets 8220 minus that
		/// offset, e.g. 8194 at offset 26. Both kinds need a head of at least 2 bytes.
		/// </summary>
		private void FixHeadSize(int nCmoSize)
		{		
			if (RecordId == CellFormatKind.picture_XL5) ByteBufferHelper.WriteUInt16(fHead, 0, fObj1.GetSize() + (fTail == null ? 0 : fTail.Length));
			if (RecordId == CellFormatKind.combobox_xl5) ByteBufferHelper.WriteUInt16(fHead, 0, 8220 - nCmoSize);
		}

		/// <summary>
		/// true if we have no data at all.
		/// </summary>
		internal bool IsEmpty()
		{
			// The formula is not considered; ObjectRecordList.RemoveRecord drops a payload only
			// when this is true and otherwise just clears the formula.
			return fTail == null && fHead == null;
		}

		internal void ClearFormula()
		{
			// Keeps head and tail and replaces the tokens with an empty list, which is what
			// RemoveRecord uses for payloads it cannot drop.
			ParsedTokens newObj = new ParsedTokens(new FormulaNode[0]);
			SetParsedFormula(newObj);
		}

		#endregion
		#endregion

	
	}
}
