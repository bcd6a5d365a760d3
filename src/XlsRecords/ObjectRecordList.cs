/*
 * Parses the data of record 93 into sub-record payloads, keeps them ordered by a fixed kind table,
 * and writes them back as one record whose size is the sum of the payloads. The constructor walks
 * the buffer kind by kind: formula-bearing kinds become ObjectRecord, and the others are copied as
 * raw FormulaPayload. Every insert goes through Add, so fRecords stays ordered and fRecordIndex
 * maps each kind to its position. Id, type, checkbox and visibility accessors read fixed offsets
 * in the cmo, radiobutton_xl5, listbox_XL5 or combobox_xl5 payloads. The Apply and Notify methods
 * forward sheet changes to every payload in list order.
 */
using Support;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System.Collections.Generic;

namespace XlsRecords
{
	internal class ObjectRecordList : BiffRecord
	{
		/// <summary>
		/// Payloads in write order. Lookups by kind go through fRecordIndex, so every insert or
		/// removal must also update it, as Add and RemoveRecord do.
		/// </summary>
		private List<RecordPayload> fRecords;
		private Dictionary<CellFormatKind, int> fRecordIndex;

		/// <summary>
		/// Set at most once, through SetContinuation.
		/// </summary>
		internal RawRecord Continuation;
		/// <summary>
		/// Each step reads a 2-byte kind and a 2-byte size at pos, then advances pos by size + 4;
		/// e.g. a sub-record at 0 with size 18 puts the next one at 22. A terminator ends parsing
		/// and keeps all remaining bytes as one raw payload.
		/// </summary>
		internal ObjectRecordList(int aSize, byte[] aPointer, NamedRangeList aReader, FormulaOptions aExcelFile): this()
		{
			for(int pos = 0; pos < aPointer.Length; )
			{
				CellFormatKind type = (CellFormatKind)ByteBufferHelper.ReadUInt16(aPointer,pos);
				if (type == CellFormatKind.terminator)
				{
					Add(new FormulaPayload(aPointer, pos, aPointer.Length - pos));
					pos = aPointer.Length;
					return;
				}
				// Too few bytes for kind and size, or a declared size past the buffer end, throws
				// ErrInvalidContinue. combobox_xl5 skips the size check because it takes the rest
				// of the buffer.
				if (pos + 4 > aPointer.Length) ErrorHandler.ThrowException(XlsErr.ErrInvalidContinue);
				int rsize = ByteBufferHelper.ReadUInt16(aPointer, pos + 2);
				if (type != CellFormatKind.combobox_xl5 && pos + 4 + rsize > aPointer.Length) ErrorHandler.ThrowException(XlsErr.ErrInvalidContinue);
				switch(type)
				{
						
					case CellFormatKind.pictFmla_XL5: //contains a formula
					case CellFormatKind.groupObj_XL5:
					case CellFormatKind.drawingObj_XL5:
					{
						// Formula parsing starts at pos + 2, at the size field, and no head or
						// tail is kept; pos still advances by the declared size.
						int hl = pos + 2;
						Add(new ObjectRecord(type, new FormulaTokens(aPointer, ref hl, aReader, aExcelFile), null, null));
							break;
					}
					case CellFormatKind.picture_XL5:
					{
						// The two size bytes become the head, which FixHeadSize recomputes on
						// write. Whatever follows the formula up to the declared end becomes the
						// tail.
						int hl = pos + 4;
						FormulaTokens obj = new FormulaTokens(aPointer, ref hl, aReader, aExcelFile);

						Add(new ObjectRecord(type, obj, new byte[]{aPointer[pos + 2], aPointer[pos + 3]}, ReadHeadToArray(aPointer, hl, pos + 4 + rsize)));
						break;
					}
						

					case CellFormatKind.combobox_xl5:
					{
						// The tail runs from the formula end to the buffer end, not to the
						// declared size. pos is set to the buffer length and rsize to -4, so the
						// shared pos += rsize + 4 adds nothing and the loop stops. GetObjectType
						// reads the cmo payload, so a cmo sub-record must already have been
						// parsed.
						int hl = pos + 4;
						FormulaTokens obj = new FormulaTokens(aPointer, ref hl, aReader, aExcelFile);
						Add(new ObjectRecord(type, obj, new byte[]{aPointer[pos + 2], aPointer[pos + 3]}, ReadTailToArray(aPointer,  ref hl, GetObjectType() == TObjectType.ComboBox)));
						pos = hl;
						rsize = -4;			
					break;
					}
					case CellFormatKind.cmo_GLsName:
					{
						// Only the first 6 data bytes after kind and size are kept as read; the
						// rest of the declared size is zeroed in aPointer itself before the copy.
						for (int i = 6; i < rsize; i++)
						{
							aPointer[pos+4+i] = 0x00;  //clean trash Excel leaves here.
						}
						Add(new FormulaPayload(aPointer, pos, rsize + 4));
						break;
					}
					default:	//unknown, copy it as is.
					{
						Add(new FormulaPayload(aPointer, pos, rsize + 4));
						break;
					}
						
				}
				pos += rsize + 4;						
			}
		}



		/// <summary>
		/// Copies from pos to the end of aPointer and moves pos there; a pos equal to the length
		/// gives an empty tail.
		/// </summary>
		private byte[] ReadTailToArray(byte[] aPointer, ref int pos, bool isComboFrm)
		{
			int aSize = aPointer.Length;
			if (pos < 0 || pos > aSize) ErrorHandler.ThrowException(XlsErr.ErrInvalidContinue);
			byte[] tmpData = new byte[aSize - pos];
			System.Array.Copy(aPointer, pos, tmpData, 0, tmpData.Length);
			pos = aSize;
			return tmpData;
		}

		/// <summary>
		/// Copies the half-open span [dataStart, dataEnd); equal bounds give an empty array, and
		/// bounds outside aPointer throw ErrInvalidContinue.
		/// </summary>
		private byte[] ReadHeadToArray(byte[] aPointer, int dataStart, int dataEnd)
		{
			if (dataStart < 0 || dataEnd < dataStart || dataEnd > aPointer.Length) ErrorHandler.ThrowException(XlsErr.ErrInvalidContinue);
			int tmpSize = dataEnd - dataStart;
			byte[] tmpData = new byte[tmpSize];
			System.Array.Copy(aPointer, dataStart, tmpData, 0, tmpSize);		
			return tmpData;
		}


        #region Public Interface

		public ObjectRecordList()
		{
			fRecords = new List<RecordPayload>();
			fRecordIndex = new Dictionary<CellFormatKind, int>();
		}

		#region Properties
		/// <summary>
		/// Null when no cmo exists. GetObjectId, SetObjectId, GetObjectExtent and GetObjectType use
		/// it without a check, so they need a cmo to be present.
		/// </summary>
		private FormulaPayload cmo
		{
			get
			{
				int idx;
				if (!fRecordIndex.TryGetValue(CellFormatKind.cmo_GLsName, out idx)) return null;
				return (FormulaPayload)fRecords[idx];
			}
		}

		private RecordPayload GetFirstRecord(CellFormatKind type)
		{
			int idx;
			if (!fRecordIndex.TryGetValue(type, out idx)) return null;
			return fRecords[idx];
		}

		/// <summary>
		/// Both getters return null when the kind is absent and also when its payload is the other
		/// class; e.g. GetRawRecord(combobox_xl5) is null because that kind is always stored as
		/// ObjectRecord.
		/// </summary>
		internal FormulaPayload GetRawRecord(CellFormatKind type)
		{
			return GetFirstRecord(type) as FormulaPayload;
		}

		internal ObjectRecord GetObjectRecord(CellFormatKind type)
		{
			return GetFirstRecord(type) as ObjectRecord;
		}

		#endregion

		/// <summary>
		/// Writes the header with the total data size, then each payload with its offset from the
		/// data start, which FixHeadSize uses; e.g. after a 22-byte cmo the next payload receives
		/// 22.
		/// </summary>
		internal override void WriteTo(IBinaryWriter stream, RecordWriteContext context, int position)
		{
			stream.WriteKeyedPair(93, (ushort)GetDataSize());
			long p1 =stream.Position;

			foreach (RecordPayload rec in fRecords)
			{
				rec.WriteTo(stream, context, (int)(stream.Position - p1));
			}
		}

		/// <summary>
		/// Adds 4 for the record header to the payload total.
		/// </summary>
		internal override int GetRecordSize()
		{
			return GetDataSize() + 4;
		}

		internal override int GetDataSize()
		{
			int ret = 0;
			foreach (RecordPayload rec in fRecords)
			{
				ret += rec.GetSize();
			}
		
			return ret;
		}

		/// <summary>
		/// The cast holds because both the constructor and SetFormula create combobox_xl5 as
		/// ObjectRecord; a missing combobox gives false.
		/// </summary>
		internal bool HasFixedDropDown()
		{
			int idx;
			if (!fRecordIndex.TryGetValue(CellFormatKind.combobox_xl5, out idx)) return false;
			return ((ObjectRecord)fRecords[idx]).IsFixedDropDown();
		}

		internal bool HasDropDownList()
		{
			int idx;
			if (!fRecordIndex.TryGetValue(CellFormatKind.combobox_xl5, out idx)) return false;
			return ((ObjectRecord)fRecords[idx]).IsDropDownList();
		}

		public int GetObjectId()
		{
			return ByteBufferHelper.ReadUInt16(cmo.data, 6);
		}

		public void SetObjectId(int value)
		{
			ByteBufferHelper.WriteUInt16(cmo.data, 6, value);
		}

		public int GetObjectExtent()
		{
			return ByteBufferHelper.ReadUInt16(cmo.data, 8);
		}

		public TObjectType GetObjectType()
		{
			// Type, id and extent are 16-bit fields at offsets 4, 6 and 8 of the cmo data.
			return (TObjectType)ByteBufferHelper.ReadUInt16(cmo.data, 4);
		}

		public bool HasSecondaryRecord()
		{
			// True when a picture_XL5 payload exists, whether it was parsed or added by
			// SetFormula.
			return fRecordIndex.ContainsKey(CellFormatKind.picture_XL5);
		}


        #endregion

		#region Cloning Interface (BiffRecordPattern implementation)

		internal override int GetRecordId()
		{
			return 93;
		}
		
		internal override void SetContinuation(RawRecord aContinuation)
		{
			// A second continuation throws ErrInvalidContinue.
			if (Continuation != null) ErrorHandler.ThrowException(XlsErr.ErrInvalidContinue);
			Continuation = aContinuation;
		}

		/// <summary>
		/// Rebuilds both collections in the current order without going through Add, so positions
		/// stay as they are; each payload is copied by its own Clone.
		/// </summary>
		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			ObjectRecordList ret = new ObjectRecordList();
			ret.fRecords = new List<RecordPayload>();
			ret.fRecordIndex= new Dictionary<CellFormatKind, int>();
			foreach (RecordPayload a in fRecords)
			{
				ret.fRecordIndex.Add(a.GetRecordId(), ret.fRecords.Count);
				ret.fRecords.Add(a.Clone());
			}
			return ret;
		}

		#endregion

        #region Public Methods

		/// <summary>
		/// Each forwarding method calls the matching payload method on every payload in list order,
		/// with the arguments unchanged.
		/// </summary>
		internal void ApplyToSheetRecords(int FirstRow, int Offset, ObjectLinkInfo LinkInfo)
		{
			foreach (RecordPayload rec in fRecords)
			{
				rec.ApplyToSheet(FirstRow, Offset, LinkInfo);
			}
		}

		internal void ApplyToRangeRecords(TXlsCellRange FirstRange, int FirstColumn, int Offset, ObjectLinkInfo LinkInfo)
		{
			foreach (RecordPayload rec in fRecords)
			{
				rec.ApplyToRange(FirstRange, FirstColumn, Offset, LinkInfo);
			}
		}

		internal void ApplyToRangeCellRecords(TXlsCellRange FirstRange, int LastColumn, int FirstRow, ObjectLinkInfo LinkInfo)
		{		
			foreach (RecordPayload rec in fRecords)
			{
				rec.ApplyToRangeCells(FirstRange, LastColumn, FirstRow, LinkInfo);
			}
		}

		internal void ApplyToFormatRecords(ObjectLinkInfo LinkInfo)
		{
			foreach (RecordPayload rec in fRecords)
			{
				rec.ApplyToAll(LinkInfo);
			}
		}

		internal void NotifyRecords(ChangeNotice notice)
		{
			foreach (RecordPayload rec in fRecords)
			{
				rec.ApplyNotice(notice);
			}
		}

		/// <summary>
		/// Unchecked is stored as 0, Checked as 1 and any other state as 2, in the 16-bit value at
		/// offset 4 of the radiobutton_xl5 payload. Returns true only if that value changed;
		/// without such a payload nothing is written and the result is false.
		/// </summary>
		internal bool SetCheckboxState(TCheckboxState newState)
		{
			FormulaPayload chkbox = GetRawRecord(CellFormatKind.radiobutton_xl5);
			if (chkbox == null) return false;
            
			int newVal;
			switch(newState)
			{
				case TCheckboxState.Unchecked:
					newVal = 0;
					break;
				case TCheckboxState.Checked:
					newVal = 1;
					break;
				default:
					newVal = 2;
					break;
			}

			bool ret = chkbox.ReadInt16(4) != newVal;
			chkbox.WriteInt16(4, newVal);
			return ret;
		}


		/// <summary>
		/// A missing payload, or any stored value other than 0 or 1, reads as Indeterminate, so a
		/// stored 2 round-trips.
		/// </summary>
		internal TCheckboxState GetCheckboxState()
		{
			FormulaPayload chkbox = GetRawRecord(CellFormatKind.radiobutton_xl5);
			if (chkbox == null) return TCheckboxState.Indeterminate;

			switch (chkbox.ReadInt16(4))
			{
				case 0:
					return TCheckboxState.Unchecked;
				case 1:
					return TCheckboxState.Checked;
				default:
					return TCheckboxState.Indeterminate;
			}
		}

		/// <summary>
		/// The first payload found decides: radiobutton_xl5 (bit 0 at offset 10), then listbox_XL5
		/// (bit 0 at offset 8), then the combobox_xl5 tail (bit 0x0008 at offset 4). A set bit
		/// means hidden; with none of these payloads the object counts as visible.
		/// </summary>
		public bool IsVisible()
		{
			FormulaPayload comboBox = GetRawRecord(CellFormatKind.radiobutton_xl5);
			if (comboBox != null) return (comboBox.ReadInt16(10) & 1) == 0;

			FormulaPayload checkbox = GetRawRecord(CellFormatKind.listbox_XL5);
			if (checkbox != null) return (checkbox.ReadInt16(8) & 1) == 0;

			ObjectRecord pictFmla = GetObjectRecord(CellFormatKind.combobox_xl5);
			if (pictFmla == null) return true;
			return (pictFmla.ReadDataInt(4) & 0x0008) == 0;
		}

		/// <summary>
		/// Unlike IsVisible, updates each of the three payloads that exists, setting the bit to
		/// hide and clearing it to show.
		/// </summary>
		public void SetVisible(bool value)
		{
			FormulaPayload comboBox = GetRawRecord(CellFormatKind.radiobutton_xl5);
			if (comboBox != null) comboBox.SetBits(10, 1, !value);

			FormulaPayload checkbox = GetRawRecord(CellFormatKind.listbox_XL5);
			if (checkbox != null) checkbox.SetBits(8, 1, !value);

			ObjectRecord pictFmla = GetObjectRecord(CellFormatKind.combobox_xl5);
			if (pictFmla != null) pictFmla.SetDataFlag(4, 0x0008, !value);
		}

		/// <summary>
		/// Lower numbers are written first. A kind missing from this table goes to the end, ahead
		/// of a terminator, when it is added, and known kinds added later skip past it.
		/// </summary>
		private static Dictionary<CellFormatKind, int> LoadRecordOrder() // the cmo always goes first!
		{
			Dictionary<CellFormatKind, int> ret = new Dictionary<CellFormatKind, int>();
			ret.Add(CellFormatKind.cmo_GLsName, 0);
			ret.Add(CellFormatKind.frame_XL5, 1);
			ret.Add(CellFormatKind.button_XL5, 2);
			ret.Add(CellFormatKind.chk_XL5, 3);
			ret.Add(CellFormatKind.optbutton_XL5, 4);
			ret.Add(CellFormatKind.editObj_XL5, 5);
			ret.Add(CellFormatKind.labelObj_XL5, 6);
			ret.Add(CellFormatKind.txO_XL5, 7);
			ret.Add(CellFormatKind.pictFmla_XL5, 8);
			ret.Add(CellFormatKind.picture_XL5, 9);
			ret.Add(CellFormatKind.drawingObj_XL5, 10);
			ret.Add(CellFormatKind.groupObj_XL5, 11);
			ret.Add(CellFormatKind.radiobutton_xl5, 12);
			ret.Add(CellFormatKind.scrollbar_XL5, 14);
			ret.Add(CellFormatKind.spinbutton_XL5, 15);
			ret.Add(CellFormatKind.combobox_xl5, 16);
			ret.Add(CellFormatKind.listbox_XL5, 17);
			
			return ret;
		}
		private static Dictionary<CellFormatKind, int> fRecordOrder = LoadRecordOrder();


		/// <summary>
		/// True when a new record of kind a must go after an existing record of kind b; e.g. a =
		/// picture_XL5 (9), b = cmo (0) gives true. Add keeps moving forward while this holds.
		/// </summary>
		private bool IsSmaller(CellFormatKind a, CellFormatKind b)
		{
			if (a == CellFormatKind.terminator) return true;
			if (b == CellFormatKind.terminator) return false;

			int ia;
			if (!fRecordOrder.TryGetValue(a, out ia)) return true;

			int ib;
			if (!fRecordOrder.TryGetValue(b, out ib)) return true;

			return ia > ib;
		}

		/// <summary>
		/// Inserts before the first record aRec may not follow, then rewrites the index of each
		/// later record, since each moved up one place. E.g. [cmo, combobox] plus picture_XL5 gives
		/// [cmo, picture, combobox] with combobox now at 2.
		/// </summary>
		private void Add(RecordPayload aRec)
		{
			int idx = 0;
			while(idx < fRecords.Count && IsSmaller(aRec.GetRecordId(), fRecords[idx].GetRecordId())) idx++;

			fRecords.Insert(idx, aRec);
			fRecordIndex[aRec.GetRecordId()] = idx;

			for (int i = idx + 1; i < fRecords.Count; i++)
			{
				fRecordIndex[fRecords[i].GetRecordId()] = i;
			}
		}

		/// <summary>
		/// When the kind is absent, adds a new ObjectRecord with the default head and tail;
		/// otherwise swaps only its tokens and keeps its head and tail bytes.
		/// </summary>
		internal void SetFormula(CellFormatKind type, ParsedTokens tokens)
		{
			ObjectRecord rec = GetObjectRecord(type);
			if (rec == null)
			{
				Add(new ObjectRecord(type, new FormulaTokens(tokens), HeaderDef(type), TailDef(type)));
			}
			else
			{
				rec.SetParsedFormula(tokens);
			}
		}

		/// <summary>
		/// combobox_xl5 gets a 14-byte tail with bytes 4 and 10 set to 0x08; every other kind gets
		/// no tail.
		/// </summary>
		private byte[] TailDef(CellFormatKind type)
		{
			switch (type)
			{
				case CellFormatKind.pictFmla_XL5:
					return null;
				case CellFormatKind.picture_XL5:
					return null;
				case CellFormatKind.combobox_xl5:
					byte[] tail = new byte[14];
					tail[4] = 0x08;
					tail[10] = 0x08;
					return tail;
				case CellFormatKind.groupObj_XL5:
				case CellFormatKind.drawingObj_XL5:
					return null;
			}
			return null;
		}

		/// <summary>
		/// Only picture_XL5 and combobox_xl5 get a 2-byte head. FixHeadSize overwrites those bytes
		/// at each write, so their starting values never reach the output.
		/// </summary>
		private byte[] HeaderDef(CellFormatKind type)
		{
			switch (type)
			{
				case CellFormatKind.pictFmla_XL5:
					return null;
				case CellFormatKind.picture_XL5:
					return new byte[2];
				case CellFormatKind.combobox_xl5:
					return new byte[]{0xEE, 0x1F};
				case CellFormatKind.groupObj_XL5:
				case CellFormatKind.drawingObj_XL5:
					return null;
			}
			return null;
		}

		/// <summary>
		/// Handles only ObjectRecord kinds. A payload with neither head nor tail is removed, and
		/// every index above its old position drops by one; e.g. removing position 1 of [cmo,
		/// pictFmla, combobox] moves combobox from 2 to 1. picture_XL5 and combobox_xl5 always have
		/// a head, so they stay and only lose their formula.
		/// </summary>
		internal void RemoveRecord(CellFormatKind type)
		{
			ObjectRecord r = GetObjectRecord(type);
			if (r == null) return;

			if (r.IsEmpty())
			{
				int p = fRecordIndex[type];
				fRecords.RemoveAt(p);
				fRecordIndex.Remove(type);

				for (int i = 0; i < fRecords.Count; i++)
				{
					CellFormatKind k = fRecords[i].GetRecordId();

					if (fRecordIndex[k] > p)
					{
						fRecordIndex[k]--;
					}
				}
			}
			else
			{
				r.ClearFormula();
			}
		}
		#endregion

	}
}
