/*
 * Keeps the in-memory lists of XF (cell format) records and font records, and turns them into
 * binary records. A generic list base class reports every add, insert, replace, remove and clear
 * to virtual hooks. CellFormatList uses these hooks to keep a dictionary from each record to its
 * position. FontList uses them to keep a lazily rebuilt dictionary from each font to its external
 * number, and that numbering skips 4. On save, WriteStyles orders the XF records around fourteen
 * built-in style slots; when any record needs extended formatting, it also writes a checksum
 * record and extended-format records, and CalculateSize must predict exactly those bytes. Helper
 * classes read and write the fixed font header layout and compute the checksum.
 */
using System;
using System.Text;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Maps an XF record to its position in a CellFormatList. Because lookup goes through the
	/// record's equality, records that are equal share one entry, and that entry stores only one of
	/// their positions.
	/// </summary>
	internal class CellFormatIndex: System.Collections.Generic.Dictionary<XfRecord, int>
	{
		/// <summary>
		/// Drops the entry for cf. If another equal record sits at a position other than the old
		/// one, the entry points to the first such position. Example: equal records at positions 2
		/// and 5, with the entry holding 5: the entry becomes 2. With no other equal record, the
		/// entry stays removed.
		/// </summary>
		internal void RemoveAndReindex(XfRecord cf, CellFormatList formatList)
		{
			int key = this[cf];
			this.Remove(cf);
			for(int i = 0; i< formatList.Count; i++)
			{
				if (key != i && formatList[i].Equals(cf))
				{
					this[formatList[i]] = i;
					return;
				}
			}
		}

	}



		/// <summary>
		/// List base that funnels every change through OnItemAdded and OnItemRemoved, so subclasses
		/// can keep side indexes in step. Slots may hold null; null slots are skipped by size
		/// totals and writers.
		/// </summary>
		internal class ItemList<T0> where T0:BiffRecord
		{
			/// <summary>
			/// Controls whether Find must call Sort before its binary search; SetItem and Sort
			/// update it.
			/// </summary>
			protected bool isSorted;
			protected System.Collections.Generic.List<T0> items;

			internal ItemList()
			{
				isSorted = true;
				items = new System.Collections.Generic.List<T0>();
			}

			internal void Add(T0 o)
			{
				items.Add(o);
				// The hook gets the final position, which is Count - 1 after the append.
				OnItemAdded(o, this.Count - 1);
				if (isSorted && IsInOrder(o)) isSorted = false;
			}

			internal void InsertAt(int index, T0 o)
			{
				items.Insert(index, o);
				OnItemAdded(o, index);
			}

			/// <summary>
			/// Old value is reported removed and the new value reported added at the same index, so
			/// indexes see a replacement as a remove followed by an add. A null on either side is
			/// not reported.
			/// </summary>
			protected virtual void SetItem(T0 value, int index)
			{
				if (items[index] != null)
					OnItemRemoved(items[index], index);

				items[index] = value;
				isSorted = false;

				if (value != null)
					OnItemAdded(value, index);
			}

			internal T0 this[int index]
			{
				get
				{
					return items[index];
				}
				set
				{
					SetItem(value, index);
				}
			}

			internal virtual void RemoveAt(int index)
			{
				// The hook runs before the item leaves the list, so inside the hook Count and
				// positions still include it.
				OnItemRemoved(items[index], index);
				items.RemoveAt(index);
			}

			internal virtual void OnItemAdded(T0 o, int index)
			{
			}

			internal virtual bool IsInOrder(T0 o)
			{
				return true;
			}

			internal virtual void OnItemRemoved(T0 o, int index)
			{
			}

			internal int Count {get {return items.Count;}}

			public virtual void Clear()
			{
				// Each item is reported removed at its current position before the backing list is
				// emptied.
				for (int i = 0; i < Count; i++)
				{
					OnItemRemoved(items[i], i);
				}
				items.Clear();
			}

			internal virtual void Sort()
			{
				items.Sort();
				isSorted = true;
			}

			internal void SortIfNeeded()
			{
				if (!isSorted) this.Sort();
			}

			/// <summary>
			/// Sorts first if needed, then binary-searches with the default comparer. Returns
			/// whether cf was found; vindex is the match, or the insertion point when not found.
			/// Example: BinarySearch returns -3, ~(-3) is 2, so cf would go at position 2.
			/// </summary>
			internal bool Find(T0 cf, ref int vindex)
			{
                if (!isSorted) Sort();
                vindex = items.BinarySearch(0, items.Count, cf, null);
				bool ret = vindex >= 0;
				if (vindex < 0) 
					vindex = ~vindex;
				return ret;
			}

			protected virtual T0 CloneItem(T0 o, ObjectLinkInfo a)
			{
				return (T0)BiffRecord.Clone(o, a);
			}

			internal virtual void CopyFrom(ItemList<T0> src, ObjectLinkInfo a)
			{
				// Copying a list into itself would add to the list while it is being read, so this
				// case throws.
				if (src != null && src.items == items) ErrorHandler.ThrowException(XlsErr.ErrInternal);
				if (src != null)
				{
					// Grows capacity once for the whole batch; each clone is then added and
					// reported at its new last position.
					items.Capacity += src.Count;
					for (int i = 0; i < src.Count; i++)
					{
						T0 clone = CloneItem(src[i], a);
						items.Add(clone);
						OnItemAdded(clone, items.Count - 1);
					}
				}
			}

			/// <summary>
			/// Adds up the sizes of non-null entries only. The sum is kept in an int before being
			/// widened to long.
			/// </summary>
			internal virtual long TotalRecordSize()
			{
					int tmp = 0;
					for (int i = Count - 1; i >= 0; i--)
					{
						T0 item = items[i];
						if (item != null)
							tmp += item.GetRecordSize();
					}
					return tmp;
			}

			internal virtual long TotalDataSize()
			{
					int tmp = 0;
					for (int i = Count - 1; i >= 0; i--)
					{
						T0 item = items[i];
						if (item != null)
							tmp += item.GetDataSize();
					}
					return tmp;
			}

			public virtual void WriteRecords(IBinaryWriter stream, RecordWriteContext ctx, int extraCount)
			{
				int cnt = items.Count; 
				for (int i = 0; i < cnt; i++)
				{
					T0 item = items[i];
					if (item != null)
						item.WriteTo(stream, ctx, extraCount);
				}
			}

            public virtual void SaveTo(BiffWriter stream, int count, WorkbookHelper ctx)
			{

                int cnt = items.Count; 
				for (int i = 0; i < cnt; i++)
				{
					T0 item = items[i];
					if (item != null)
						item.WriteBiff(stream, count, ctx);
				}
			}
		}



	/// <summary>
	/// Holds XF records plus a CfDict that lets TryGetIndex find a record's position without a
	/// scan. Direct writing is blocked; WriteStyles and CalculateSize are the save path.
	/// </summary>
	internal class CellFormatList: ItemList<XfRecord>
	{
		private CellFormatIndex CfDict; 
		internal CellFormatList()
		{
			CfDict = new CellFormatIndex();
		}

		internal override void OnItemAdded(XfRecord o, int index)
		{
			base.OnItemAdded (o, index);
			// On an insert before the end, every stored position at or after index moves up by one
			// before the new record is recorded.
			if (index < this.Count - 1)
				ShiftIndexes(index, 1);
			// If an equal record is already indexed, this overwrites its entry with the newest
			// position.
			CfDict[o] = index;
		}

		internal override void OnItemRemoved(XfRecord o, int index)
		{
			base.OnItemRemoved (o, index);
			// An empty dictionary has nothing to shift or drop. Clear empties it first, so this
			// also skips the work during Clear.
			if (CfDict.Count == 0) return;

			XfRecord cf = o;

			// Records after the removed one move down by one. The item is still in the list at
			// this point, because the base class calls this hook before removing it.
			if (index <= this.Count) ShiftIndexes(index + 1, -1);

			int i;
			// The entry is reworked only if it points at the removed record's own position; an
			// equal record elsewhere keeps its entry.
			if (CfDict.TryGetValue(cf, out i) && i == index)
				CfDict.RemoveAndReindex(cf, this);
		}

		private void ShiftIndexes(int from, int val)
		{
			// Copies the keys first, because writing a value while enumerating the dictionary's
			// keys would break the enumeration.
			var keys = new System.Collections.Generic.List<XfRecord>(CfDict.Keys);
			foreach(XfRecord o in keys)
			{
				if (CfDict[o] >= from)
				{
					CfDict[o] += val;
				}
			}
		}

		public override void Clear()
		{
			// Emptying the dictionary before the base Clear makes each OnItemRemoved call return
			// at once instead of shifting positions.
			CfDict.Clear();
			base.Clear();
		}

		internal bool TryGetIndex(XfRecord cf, ref int index)
		{
			// Sets index to -1 when the record is absent, so the result is false exactly when
			// index is negative.
			if (!CfDict.TryGetValue(cf, out index))
				index = -1;
			return index >= 0;

		}

		/// <summary>
		/// Appends the source workbook's XF records after rewriting their references into this
		/// workbook. The records taken from sourceList are changed and then added as they are.
		/// </summary>
		internal void AppendFrom(CellFormatList sourceList, int extraColors, WorkbookModel destinationWorkbookGlobals, WorkbookModel sourceWorkbookGlobals)
		{
			for (int i = 0; i < sourceList.Count; i++)
			{
				XfRecord ve = sourceList[i];
				// Font 0 keeps its number. Any other number is moved by extraColors and then
				// stepped past 4, following the font numbering that skips 4. Example: font 3 with
				// extraColors 2 becomes 5 and then 6.
				if (ve.GetFontIndex() > 0)
				{
					ve.SetFontIndex(ve.GetFontIndex() + extraColors);
					if (ve.GetFontIndex() >= 4)
						ve.SetFontIndex(ve.GetFontIndex() + 1);
				}
				string cfrmt = string.Empty;

				int actualIFmt = ve.GetFormatIndex();

					// The format is carried by its format string: it is looked up in the source
					// workbook, then added to or found in the destination, and that new index is
					// stored.
					cfrmt = sourceWorkbookGlobals.GetFormats().GetFormat(actualIFmt);
				ve.SetFormatIndex(destinationWorkbookGlobals.GetFormats().AddFormat(cfrmt));
				ve.RemapIndexes(destinationWorkbookGlobals.get_Borders(), sourceWorkbookGlobals.get_Borders(), destinationWorkbookGlobals.FillPatterns(), sourceWorkbookGlobals.FillPatterns());
				this.Add(ve);
			}        
		}

		/// <summary>
		/// Returns one flag per palette slot, set by each record for the colors it uses through its
		/// fonts, borders and fills.
		/// </summary>
		internal bool[] GetUsedFlags(int colorCount, FontList fonts, BorderList borders, FillPatternList fills)
		{
			bool[] colors = new bool[colorCount];

            for (int i = 0, count = this.Count; i < count; i++)
            {
                this[i].CollectUsedColors(colors, fonts, borders, fills, null, null);
            }
			return colors;
		}

		/// <summary>
		/// After every record marks the palette slots it uses and gathers its colors into
		/// colorDict, unused slots from 3 upward are given those colors in turn. Example:
		/// colorCount 10 with slots 3 and 5 unused and two colors gathered: slot 3 gets the first
		/// color, slot 5 the second. The loop stops early when the colors run out.
		/// </summary>
		internal void OptimizeColorPalette(int colorCount, WorkbookModel ctx, IFlexCelPalette palette)
		{
			bool[] colorList = new bool[colorCount];
			FlagSet colorDict = new FlagSet();

            for (int i = 0, count = this.Count; i < count; i++)
            {
                this[i].CollectUsedColors(colorList, ctx.GetFonts(), ctx.get_Borders(), ctx.FillPatterns(), colorDict, palette);
            }
			System.Collections.Generic.IEnumerator<int> colors = colorDict.GetEnumerator();
			for (int i = 3; i < colorCount; i++)
			{
				if (!colorList[i])
				{
					if (!colors.MoveNext()) return;
					System.Drawing.Color tmp = ColorFactory.FromArgb(colors.Current);
					ctx.SetColorPalette(i, tmp);
				}
			}		
		}

		/// <summary>
		/// Changing a record can change how it compares, so its dictionary entry is dropped before
		/// the change and added again at i afterwards. Otherwise the entry would be left under a
		/// stale key.
		/// </summary>
		internal void ReplaceUsages(int xfIndex, XfRecord NewXf, bool clearXF)
		{
			for (int i = this.Count - 1; i >= 0; i--)
			{
				int key;
				// Only records whose parent style is xfIndex are touched. Each is either cut
				// loose, with parent set to 0, or given NewXf's linked style.
				if (this[i].GetParentStyleIndex() == xfIndex)
				{
					if (CfDict.TryGetValue(this[i], out key) && key == i)
						CfDict.RemoveAndReindex(this[i], this);
					if (clearXF)
						this[i].SetParentStyleIndex(0);
					else this[i].ApplyLinkedStyle(NewXf);
					CfDict[this[i]] = i;
				}
			}
		}

		public override void WriteRecords(IBinaryWriter stream, RecordWriteContext ctx, int extraCount)
		{
			//We do not want to save regularly
			ErrorHandler.ThrowException(XlsErr.ErrInternal);
		}

		/// <summary>
		/// Writes records in this order: record 0 of this list, fourteen built-in style slots,
		/// cellStylesWs record 0, the remaining records of this list, then the rest of
		/// cellStylesWs. crch accumulates over every record written.
		/// </summary>
		public void WriteStyles(IBinaryWriter stream, ref RecordWriteContext ctx, CellFormatList cellStylesWs)
		{
            IndexLimits.CheckXfIndex(this.Count + cellStylesWs.Count);

            uint crch = 0;
			items[0].WriteRecord(stream, ctx, 0, null, ref crch);
            
            // cellStyles maps each position in this list to the position it is written at. A 0
            // means not yet written, except for record 0, which really is written at 0.
            int[] cellStyles = new int[this.Count];
            ctx.CellXfMap = cellStyles;
            ctx.SkippedXfCount[0] = 0;

            for (int i = 1; i < 15; i++)
            {
                // Slots alternate between two style kinds, with a level that rises every two
                // slots: i=1 gives (1,0), i=2 gives (2,0), i=3 gives (1,1), up to i=14 giving
                // (2,6).
                string key = BuiltInStyleNames.GetName(((byte)(1 + (i - 1) % 2)), (i - 1) / 2);
                int xfAssignedIndex = ctx.Workbook.GetStyles().GetStyle(key);

                // A missing built-in style still fills its slot with a default XF, so later
                // records keep their positions. The count of such fillers goes into the checksum
                // record's count.
                if (xfAssignedIndex < 0)
                {
                    ctx.SkippedXfCount[0]++;
                    XfRecord.WriteDefaultXf(stream, ref crch);
                    continue;
                }

                this[xfAssignedIndex].WriteRecord(stream, ctx, 0, null, ref crch);
                // Two slots that resolve to the same record would give it two positions, so that
                // case throws.
                if (cellStyles[xfAssignedIndex] != 0) ErrorHandler.ThrowException(XlsErr.ErrExcelInvalid);
                cellStyles[xfAssignedIndex] = i;
            }
            
			cellStylesWs.items[0].WriteRecord(stream, ctx, 0, cellStyles, ref crch);
            
			// Position 15 was just taken by cellStylesWs record 0, so records not yet written are
			// numbered from 16 in list order.
			int lastCellXfAssignedIndex = 16;
			for (int i = 1; i < this.Count; i++)
			{
                if (cellStyles[i] == 0)
                {
                    cellStyles[i] = lastCellXfAssignedIndex;
                    items[i].WriteRecord(stream, ctx, 0, null, ref crch);
                    lastCellXfAssignedIndex++;
                }
			}

			for (int i = 1; i < cellStylesWs.Count; i++)
			{
                cellStylesWs.items[i].WriteRecord(stream, ctx, 0, cellStyles, ref crch);
			}

            //Checksum
            if (HasActiveConditionalFormatting(ctx.Workbook) || cellStylesWs.HasActiveConditionalFormatting(ctx.Workbook))
            {
                SaveCrc(stream, ctx, cellStylesWs, crch, cellStyles);               
            }
		}

        /// <summary>
        /// Throws so that callers size this list through CalculateSize, which adds the built-in
        /// slots and checksum data; GetBaseSize reaches the plain sum.
        /// </summary>
        internal override long TotalRecordSize()
		{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
                return 0;
		}

        internal long GetBaseSize()
		{
            return base.TotalRecordSize();
		}

		/// <summary>
		/// Must match the bytes WriteStyles produces: both lists' own records, 24 bytes for each
		/// built-in slot filled by a default XF, and, when extended formatting is written, 24 bytes
		/// for the checksum record plus size + 4 for each record with a nonzero extended size.
		/// </summary>
		internal long CalculateSize (WorkbookModel ctx, CellFormatList cellStylesWs)
		{
            long mem = base.TotalRecordSize() + cellStylesWs.GetBaseSize();

            for (int i = 1; i < 15; i++)
            {
                string key = BuiltInStyleNames.GetName(((byte)(1 + (i - 1) % 2)), (i - 1) / 2);
                int xfAssignedIndex = ctx.GetStyles().GetStyle(key);

                if (xfAssignedIndex < 0)
                {
                    mem += 24; 
                }
            }

            if (HasActiveConditionalFormatting(ctx) || cellStylesWs.HasActiveConditionalFormatting (ctx))
            {
                // Checksum record: 4-byte header plus 20 data bytes (2 + 12 + 2 + 4 as written by
                // ChecksumRecord.Save).
                mem += 24;
                for (int i = 0; i < this.Count; i++)
                {
                    int size = this[i].GetBiffSize(ctx);
                    if (size > 0) mem += size + 4;
                }

                for (int i = 0; i < cellStylesWs.Count; i++)
                {
                    int size = cellStylesWs[i].GetBiffSize(ctx);
                    if (size > 0) mem += size + 4;
                }
                
            }

            return mem;
		}

        private bool HasActiveConditionalFormatting(WorkbookModel ctx)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].NeedsExtendedFormat(ctx)) return true;
            return false;
        }

        /// <summary>
        /// Writes each record's extended format tagged with the position it was written at.
        /// Positions in this list come from cellStyles. cellStylesWs record 0 is at 15, and its
        /// record i is at i plus the highest position seen, which is never below 15. Example:
        /// highest mapped position 20 puts cellStylesWs record 1 at 21.
        /// </summary>
        private void SaveCrc(IBinaryWriter stream, RecordWriteContext ctx, CellFormatList cellStylesWs, uint crc, int[] cellStyles)
        {
            // The count covers both lists plus the default XFs written for missing built-in
            // styles.
            ChecksumRecord.Save(stream, this.Count + cellStylesWs.Count + ctx.SkippedXfCount[0], crc);  
           
            int count1 = items.Count;
            int maxCellStyles = 15;

            for (int i = 0; i < count1; i++)
            {
                items[i].WriteExtendedFormat(cellStyles[i], stream, ctx);
                if (cellStyles[i] > maxCellStyles) maxCellStyles = cellStyles[i];
            }

            cellStylesWs.items[0].WriteExtendedFormat(15, stream, ctx);

            for (int i = 1, count = cellStylesWs.Count; i < count; i++)
                cellStylesWs.items[i].WriteExtendedFormat(i + maxCellStyles, stream, ctx);            
        }

        /// <summary>
        /// Uses the same drop, change and re-add pattern as ReplaceUsages, because applying the
        /// extended properties can change how the record compares.
        /// </summary>
        internal void UpdateAt(ExtendedFormatRecord xFormatStack, int xfIndex, WorkbookModel ctx)
		{
			int key;
			if (CfDict.TryGetValue(this[xfIndex], out key) && key == xfIndex)
				CfDict.RemoveAndReindex(this[xfIndex], this);
			this[xfIndex].ApplyExtendedProperties(xFormatStack, ctx);
			CfDict[this[xfIndex]] = xfIndex;
		}

		/// <summary>
		/// Guarantees a record 0, which WriteStyles writes without a check.
		/// </summary>
		internal void EnsureDefault(WorkbookModel ctx)
		{
            if (Count <= 0)
                Add(new XfRecord(TFlxFormat.CreateStandard2007(), true, ctx, true));
		}

		internal void EnsureNormalStyle(StyleNameList sourceStyles, WorkbookModel destctx)
		{
			// If the built-in (0,0) style name is missing in the destination, it is pointed at XF
			// 0.
			string styleName = BuiltInStyleNames.GetName(0, 0);
			if (!destctx.GetStyles().HasStyle(styleName))
				destctx.GetStyles().SetStyle(styleName, 0);
		}
	}


		/// <summary>
		/// Record 0x087D. The XF word is at byte 14, the entry count at byte 18, and entries are
		/// read with ReadEntry from a caller-held position.
		/// </summary>
		internal class ExtendedFormatRecord: BiffRecord2
		{

			public ExtendedFormatRecord(byte[] data): base(0x087D, data)
			{
			}

			public int XF
			{
				get
				{
                    return GetWord(14);
				}
			}

			public int Count
			{
				get
				{
                    return GetWord(18);
				}
			}

			/// <summary>
			/// Each entry is a kind word and a length word, where the length counts those 4 header
			/// bytes. Example: length 8 gives 4 data bytes, and pos moves 8 in total.
			/// </summary>
			public RecordData ReadEntry(ref int pos)
			{
				RecordData entry = new RecordData();
				entry.Kind = (RecordKind) GetWord(pos);
				pos += 2;
				entry.Data = new byte[GetWord(pos) - 4]; 
				pos += 2;
                Array.Copy(Data, pos, entry.Data, 0, entry.Data.Length);
				pos += entry.Data.Length;

				return entry;
			}

			internal override void AddTo(WorkbookModel workbook, ApplyContext ctx)
			{
				ctx.ExtendedFormats.Add(this);
            }
        }

		internal class ExtendedFormatRecordList : System.Collections.Generic.List<ExtendedFormatRecord>
		{
		}
		
		/// <summary>
		/// Record 0x087C holding an XF count and a checksum. When read, it only hands both to the
		/// apply context. It is written only through the static Save, so its instance writing,
		/// sizing and cloning members throw.
		/// </summary>
		internal class ChecksumRecord : BiffRecord
		{
			internal uint checksum;
			internal int xfCount;
			private static uint[] CrcTable = GenerateCrcTable();

			public ChecksumRecord(byte[] data)
			{
				xfCount = ByteBufferHelper.ReadUInt16(data, 14);
				checksum = (uint)ByteBufferHelper.ReadUInt32(data, 16);
			}

			/// <summary>
			/// Table-driven update: the top byte of crc combined with each data byte picks a table
			/// entry, which is mixed into crc after an 8-bit left shift.
			/// </summary>
			internal static void UpdateCrc(byte[] data, ref uint crc)
			{
				foreach (byte b in data)
				{
					uint pos = (crc>> 24) ^ b;
					crc = crc << 8;
					crc = crc ^ CrcTable[pos];
				}
			}

			internal static void Save(IBinaryWriter stream, int count, uint crc)
			{
				// 20 data bytes follow: the record id repeated, 12 zero bytes, the count cut to 16
				// bits, then the 32-bit checksum.
				stream.WriteKeyedPair(0x087C, 20);
				stream.WriteUInt16(0x087C);
                stream.Write(new byte[12], 12);
				stream.WriteUInt16((ushort)count);
				stream.WriteUInt32(crc);
			}

			/// <summary>
			/// Builds 256 entries. Each index is placed in the top byte and put through eight shift
			/// steps, with an xor by 0xAF whenever the top bit was set before the shift; only the
			/// low 16 bits of each result are kept.
			/// </summary>
			private static uint[] GenerateCrcTable()
			{
				uint[] table = new uint[256];

				for(uint i = 0; i < table.Length; i++) 
				{
					uint crc = i;
					crc = crc << 24;
					for(int j = 0; j < 8; j++) 
					{
						if((crc & 0x80000000) != 0) 
						{
							crc = crc << 1;
							crc = crc ^ 0xAF;
						}
						else
							crc = crc << 1;
					}
					table[i] = crc & 0x0000FFFF; 
				}

				return table;
			}

			internal override void AddTo(WorkbookModel workbook, ApplyContext ctx)
			{
				ctx.XfChecksum = checksum;
                ctx.XfChecksumCount = xfCount;
			}

			protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
                return null;
			}

			internal override void WriteTo(IBinaryWriter stream, RecordWriteContext ctx, int count)
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
			}

			internal override int GetRecordSize()
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
				return -1;
			}

			internal override int GetDataSize()
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
				return -1;
			}


			internal override int GetRecordId()
			{
				FlxMessages.ThrowException(FlxErr.ErrInternal);
				return -1;
			}
		}
		
		/// <summary>
		/// Reads and writes fields of a font record in place, at fixed offsets: 0 height, 2 flags,
		/// 4 color, 6 weight, 8 escapement, 10 underline, 11 family, 12 charset, 13 scheme byte.
		/// The name starts at HeaderSize, which is 14.
		/// </summary>
		internal class FontDataView
		{
			private byte[] FontRecord;

			internal FontDataView(byte[] fontdata)
			{
				FontRecord = fontdata;
			}

			internal int Height
			{
				get
				{
					return ByteBufferHelper.ReadUInt16(FontRecord, 0);
				}
				set
				{
					ByteBufferHelper.WriteUInt16(FontRecord, 0, value);
				}
			}

			internal void SetFlags(int fontAttributes)
			{
                ByteBufferHelper.WriteUInt16(FontRecord, 2, fontAttributes);
			}

			internal int GetColorIndex()
			{
                return ByteBufferHelper.ReadUInt16(FontRecord, 4);
			}

			internal void SetColorIndex(int pc)
			{
				ByteBufferHelper.WriteUInt16(FontRecord, 4, pc);
			}

			internal void SetWeight(int nWeight)
			{
                ByteBufferHelper.WriteUInt16(FontRecord, 6, nWeight);
			}

			internal void SetEscapement(int subSuperscript)
			{
                ByteBufferHelper.WriteUInt16(FontRecord, 8, subSuperscript);
			}

			internal byte Underline
			{
				set
				{
                    FontRecord[10] = value;
				}
			}

			internal byte Family
			{
				get
				{
					return FontRecord[11];
				}
				set
				{
                    FontRecord[11] = value;
				}
			}

			internal byte CharSet
			{
				get
				{
					return FontRecord[12];
				}
				set
				{
                    FontRecord[12] = value;
				}
			}


			internal byte GetScheme()
			{
                return FontRecord[13];
			}

			internal void SetScheme(byte scheme)
			{
                FontRecord[13] = scheme;
			}

			internal static int HeaderSize()
			{
				return 14;
			}

			internal bool IsBit0Set()
			{
				return (ByteBufferHelper.ReadUInt16(FontRecord, 2) & 0x1) != 0;
			}

			internal bool IsBit2Set()
			{
				return (ByteBufferHelper.ReadUInt16(FontRecord, 2) & 0x4) != 0;
			}

			internal TFlxFontStyles GetStyle()
			{
					TFlxFontStyles res = TFlxFontStyles.None;

					// Only a weight of exactly 700 counts as bold; any other weight reads as not
					// bold.
					if (ByteBufferHelper.ReadUInt16(FontRecord, 6) == 700) res |= TFlxFontStyles.Bold;
					int opt = ByteBufferHelper.ReadUInt16(FontRecord, 2);
					if ((opt & 0x2) != 0) res |= TFlxFontStyles.Italic;
					if ((opt & 0x8) != 0) res |= TFlxFontStyles.StrikeOut;
					if ((opt & 0x10) != 0) res |= TFlxFontStyles.Outline;
					if ((opt & 0x20) != 0) res |= TFlxFontStyles.Shadow;
					if ((opt & 0x40) != 0) res |= TFlxFontStyles.Condense;
					if ((opt & 0x80) != 0) res |= TFlxFontStyles.Extend;


					int subsup = ByteBufferHelper.ReadUInt16(FontRecord, 8);
					// Escapement 1 maps to superscript and 2 to subscript; any other value adds
					// neither.
					switch (subsup)
					{
						case 1: 
							res |= TFlxFontStyles.Superscript;
							break;
						case 2: 
							res |= TFlxFontStyles.Subscript;
							break;
					}
				return res;
			}
	
			internal TFlxUnderline GetUnderline()
			{
				// Codes other than 1, 2, 0x21 and 0x22 all read as no underline.
				switch (FontRecord[10])
				{
					case 1: return TFlxUnderline.Single;
					case 2: return TFlxUnderline.Double;
					case 0x21: return TFlxUnderline.SingleAccounting;
					case 0x22: return TFlxUnderline.DoubleAccounting;
					default: return TFlxUnderline.None;
				}
			}
	
			internal string GetName(Encoding defaultEncoding)
			{
				// With an encoding given, the name is decoded with it; otherwise it is read as an
				// Excel string and its length in bytes is ignored.
				if (defaultEncoding != null)
					return XlsStringCodec.ReadStringWithEncoding(false, FontRecord, 14, defaultEncoding);

				string name = null;
				long res = 0;
				XlsStringCodec.ReadXlsString(false, FontRecord, 14, false, 0, ref name, ref res);
				return name;
			}
		}

		/// <summary>
		/// A font value plus list bookkeeping (Id, isIndexed, fontIndex). Equality and hashing use
		/// only the font fields, so equal fonts can be found through FontList's dictionary.
		/// </summary>
		internal class FontEntry: BiffRecord
		{
			private int Id;
			internal bool isIndexed;
			internal int fontIndex;

			private readonly string FontName;
			private readonly int Height; 
			private TExcelColor FontColor;
			private readonly TFlxFontStyles Style;
			private readonly TFlxUnderline Underline;
			private readonly byte Family;
			private readonly byte CharSet;
			private TFontScheme MajorMinor;
			private readonly bool Bit0Flag;
			private readonly bool Bit2Flag;
			private readonly byte subSuperScript;
			internal ColorCache paletteState;

			internal FontEntry(int id, byte[] data, Encoding defaultEncoding)
			{
				SetId(id);
				FontDataView font = new FontDataView(data);
				FontName = font.GetName(defaultEncoding);
				Height = font.Height;
				FontColor = TExcelColor.FromBiff8ColorIndex(font.GetColorIndex());
				Style = font.GetStyle();
				Underline = font.GetUnderline();
				Family = font.Family;
				CharSet = font.CharSet;
				Bit0Flag = font.IsBit0Set();
				Bit2Flag = font.IsBit2Set();
				// Byte 13 is kept in subSuperScript and written back to the same byte by GetData;
				// MajorMinor is not read from the bytes.
				subSuperScript = font.GetScheme();		
			}

			/// <summary>
			/// Besides the id, this resets isIndexed to true and fontIndex to -1; the TFlxFont
			/// constructor then overrides isIndexed.
			/// </summary>
			private void SetId(int vid)
			{
				Id = vid;
				isIndexed = true;
				fontIndex = -1;
			}


			internal FontEntry(TFlxFont fon): this(fon, true)
			{
			}


			internal FontEntry(TFlxFont fon, bool vUsedInCells)
			{
				SetId(0x31);
				isIndexed = vUsedInCells;
				FontName = fon.Name;
				Height = fon.Size20;
				FontColor = fon.Color;
				Style = fon.Style;
				Underline = fon.Underline;
				Family = fon.Family;
				CharSet = fon.CharSet;
				MajorMinor = fon.Scheme;
			}

			

			/// <summary>
			/// Rebuilds the header from the stored fields and appends the name. The two raw flag
			/// bits read at load are put back, and the color index comes from the palette using
			/// paletteState.
			/// </summary>
			private byte[] GetData(IFlexCelPalette palette)
			{
				XlsString name = new XlsString(ScopeKind.ShortLength, FontName, null, true);
				byte[] data = new byte[FontDataView.HeaderSize() + name.GetByteCount()];
				FontDataView font = new FontDataView(data);
				font.Height = Height;
				int st = 0;
				if ((Style & TFlxFontStyles.Italic) != 0)    st |= 0x2;            
				if ((Style & TFlxFontStyles.StrikeOut) != 0) st |= 0x8;
                if ((Style & TFlxFontStyles.Outline) != 0) st |= 0x10;
                if ((Style & TFlxFontStyles.Shadow) != 0) st |= 0x20;
                if ((Style & TFlxFontStyles.Condense) != 0) st |= 0x40;
                if ((Style & TFlxFontStyles.Extend) != 0) st |= 0x80;
				if (Bit0Flag) st |= 0x1;
				if (Bit2Flag) st |= 0x4;
				font.SetFlags(st);
				font.SetColorIndex(Color.GetBiff8ColorIndex(palette, BorderStyle.Font, ref paletteState));

				if ((Style & TFlxFontStyles.Bold) != 0) font.SetWeight(700);
					else font.SetWeight(400);
				// Subscript is checked first, so a style with both flags is written as subscript.
				if ((Style & TFlxFontStyles.Subscript) != 0) font.SetEscapement(2);
				else if ((Style & TFlxFontStyles.Superscript) != 0) font.SetEscapement(1);
				else font.SetEscapement(0);
				switch (Underline)
				{
					case TFlxUnderline.Single: 
						font.Underline = 1;
						break;
					case TFlxUnderline.Double: 
						font.Underline = 2;
						break;
					case TFlxUnderline.SingleAccounting: 
						font.Underline = 0x21;
						break;
					case TFlxUnderline.DoubleAccounting: 
						font.Underline = 0x22;
						break;
					default: 
						font.Underline = 0;
						break;
				}
				font.Family = Family;
				font.CharSet = CharSet;
				font.SetScheme(subSuperScript);
				name.WriteTo(data, FontDataView.HeaderSize());

				return data;
			}


			/// <summary>
			/// Compares 2 fonts ignoring the id and the index flag.
			/// </summary>
			internal bool IsSameFont(FontEntry fon)
			{

				if (FontName != fon.FontName) return false;
				if (Height != fon.Height) return false;
				if (Color != fon.Color) return false;
				if (Style != fon.Style) return false;
				if (Underline != fon.Underline) return false;
				if (Family != fon.Family) return false;
				if (CharSet != fon.CharSet) return false;
				if (MajorMinor != fon.MajorMinor) return false;
				return true;
			}

			public override bool Equals(object obj)
			{
				FontEntry other = obj as FontEntry;
				if (other == null)
					return false;
				return IsSameFont(other);
			}

			public override int GetHashCode()
			{
				return HashCombiner.HashObjects(new object[] { FontName, Height, Color, Style, Underline, Family, CharSet, MajorMinor });
			}


			protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
			{
				// The copy shares every field, then SetId resets its bookkeeping, so the clone is
				// marked indexed whatever the original held.
				FontEntry obj = (FontEntry)this.MemberwiseClone();
				obj.SetId(Id);
				return obj;
			}

			internal string Name
			{
				get
				{
					return FontName;
				}
			}

			internal TFontScheme Scheme
			{
				get
				{
					return MajorMinor;
				}
			}

			internal TExcelColor Color
			{
				get
				{
					return FontColor;
				}
			}


			/// <summary>
			/// The color is part of the hash, so FontList's dictionary is dropped before the
			/// change; the next AddFont rebuilds it.
			/// </summary>
			internal void SetColor(FontList cx, TExcelColor value)
			{
				cx.InvalidateIndex();
				FontColor = value;
			}


			internal void SetScheme(FontList cx, TFontScheme value)
			{
				cx.InvalidateIndex();
				MajorMinor = value;
			}        

			internal TFlxFont ToFlxFont()
			{
				TFlxFont fon = new TFlxFont();
				fon.Name = Name;
				fon.Size20 = Height;
				fon.Color = Color;
				fon.Style = Style;
				fon.Underline = Underline;
				fon.Family = Family;
				fon.CharSet = CharSet;
				fon.Scheme = Scheme;
				return fon;
			}

			internal override int GetRecordId()
			{
				return Id;
			}


			internal override void WriteTo(IBinaryWriter stream, RecordWriteContext ctx, int count)
			{
				byte[] data = GetData(ctx.Palette);
				stream.WriteKeyedPair((ushort)Id, (ushort)data.Length);
				stream.Write(data, data.Length);
			}

			internal override int GetRecordSize()
			{
				int size = 4; //headers
				size += GetDataSize();
				return size;
			}

			internal override int GetDataSize()
			{
				XlsString name = new XlsString(ScopeKind.ShortLength, FontName, null, true);
				return FontDataView.HeaderSize() + name.GetByteCount();
			}

			/// <summary>
			/// Writes the header with the color index taken without the palette cache, followed by
			/// the name as a short string rather than the name bytes built by GetData.
			/// </summary>
			internal override void WriteBiff(BiffWriter stream, int count, WorkbookHelper helper)
			{
				base.WriteBiff(stream, count, helper);
				stream.WriteByteValue(0x31);
				byte[] data = GetData(helper.Palette());

				ByteBufferHelper.WriteUInt16(data, 4, Color.GetBiff8ColorIndexNoCache(helper.Palette(), BorderStyle.Font));

                stream.Write(data, 0, FontDataView.HeaderSize());
				stream.WriteShortString(Name);
			}
            
			internal override void AddTo(WorkbookModel workbook, ApplyContext ctx)
			{
				workbook.GetFonts().Add(this);
			}
		}

		/// <summary>
		/// External font numbers skip 4: list position i maps to i below 4 and to i + 1 from 4 on.
		/// dict maps each indexed font to its external number; it is built only on demand and set
		/// to null whenever it may be out of date.
		/// </summary>
		internal class FontList: ItemList<FontEntry>, FlexCel.Core.IFlexCelFontList
		{
            private System.Collections.Generic.Dictionary<FontEntry, int> dict;
            
            public void RebuildIndex()
			{
				dict = new System.Collections.Generic.Dictionary<FontEntry, int>();
				// Walks backward so that, among equal fonts, the lowest position is the one kept.
				for (int i = Count - 1; i >= 0; i--)
				{
					if (this[i].isIndexed)
					{
						int vindex;
						if (i >= 4) vindex = i + 1;
						else vindex = i;
						dict[this[i]] = vindex;
					}
				}
			}


			/// <summary>
			/// Returns the external number of an equal indexed font if one exists; otherwise
			/// appends the font. Example: with 6 fonts, the new one goes to position 6 and gets
			/// number 7.
			/// </summary>
			public int AddFont(TFlxFont font)
			{
				FontEntry need = new FontEntry(font);

				if (dict == null)
					RebuildIndex();

				int index;
				if (dict.TryGetValue(need, out index))
						return index;
					
				index = Count; //next index
				this.Add(need);
				if (index >= 4) index++;
					return index;
				
			}

			internal override void OnItemAdded(FontEntry o, int index)
			{
				if (dict == null) return;
				if (!o.isIndexed) return;
				int fontPos;
				if (index >= 4) fontPos = index + 1;
				else fontPos = index;

				int dictindex;
				if (dict.TryGetValue(o, out dictindex))
				{
					// Keeps the smaller number when an equal font is already indexed, matching
					// RebuildIndex.
					if (dictindex <= fontPos) return;
				}
				dict[o] = fontPos;
			}

			internal override void OnItemRemoved(FontEntry o, int index)
			{
				if (dict == null) return;
				if (!o.isIndexed) return;
				int pos;
				if (!dict.TryGetValue(o, out pos))return;
				int fontPos = index >= 4 ? index + 1: index;
				// Only removing the very entry the dictionary points to drops the dictionary,
				// forcing a rebuild on the next AddFont.
				if (pos != fontPos) return;
				dict = null;
			}

			internal int AddAndGetIndex(FontEntry needfont)
			{
				Add(needfont);
				int index = Count - 1;
				if (index >= 4) index++;
				return index;
			}

				public TFlxFont GetFont(int index)
				{
					// Number 4 and numbers out of range fall back to the first font. Example:
					// number 6 reads position 5.
					if (index == 4) index = 0;
					if (index > 4) index--;
					if (index < 0 || index >= Count) index = 0;
					return this[index].ToFlxFont();
				}

				public FontEntry GetFontEntry(int index)
				{
					if (index == 4) index = 0;
					if (index > 4) index--;
					if (index < 0 || index >= Count) index = 0;
					return this[index];
				}

				public void SetFont(int index, TFlxFont font)
				{
					// Number 4 and numbers out of range are ignored. The new entry keeps the old
					// entry's isIndexed flag.
					if (index == 4) return;
					if (index > 4) index--;
					if (index < 0 || index >= Count) return;
					this[index] = new FontEntry(font, this[index].isIndexed);
				}

					
			internal void ReplaceWith(FontList source)
			{
				// Position 0 is replaced, and every later source font is appended after this
				// list's current fonts.
				if (source.Count > 0) this[0] = source[0];
				for (int i = 1; i < source.Count; i++)
				{
					FontEntry f = source[i];
					Add(f);
				}
			}

			internal void InvalidateIndex()
			{
				dict = null;
			}
		}
}
