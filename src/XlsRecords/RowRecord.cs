/*
 * Represents one row's record: column span, height clamped to 8192, outline and visibility bits in
 * optionsLow, an optional format index and three extra flags. optionsLow uses bits 0-2 for the
 * outline level, 16 for collapsed, 32 for hidden, 64 for custom height and 128 for whether the
 * format index applies. The flags word that is read and written packs the 12-bit format index with
 * bits 4096, 8192 and 16384. ApplyCollapse and the accessors change these bits in place, and
 * WriteTo and WriteBiff serialize them.
 */
using FlexCel.Core;
using System;
namespace XlsRecords
{
	internal class RowRecord : IndexedCell
	{
		internal ushort FirstColumn;
		internal ushort LastColumn;
		internal ushort Height;
		internal ushort Reserved;
		private byte optionsLow;
		private byte optionsHigh;
		private int xfIndex;
		internal bool ExtraAscentFlag;
		internal bool ExtraDescentFlag;
		internal bool GhostFlag;
		internal ObjectList Attachments;
		internal bool ThickTopFlag = false;
		internal bool ThickBottomFlag = false;
		internal float ScaleFactor;
		internal int CachedOffset;
		internal int CachedSize;
		internal int CachedCount;
		internal int CachedLimit;
		internal RuleSpan[] RowRules;
		internal RowRecord(int recordId, byte[] data, SharedStringTable2 xfMap) : base(recordId, 0)
		{
			this.FirstColumn = System.BitConverter.ToUInt16(data, 2);
			this.LastColumn = System.BitConverter.ToUInt16(data, 4);
			// Only the low 14 bits hold the height; set_Height then caps it at 8192.
			this.set_Height((ushort)(System.BitConverter.ToUInt16(data, 6) & 16383));
			this.Reserved = System.BitConverter.ToUInt16(data, 10);
			this.optionsLow = data[12];
			this.optionsHigh = data[13];
			int flags = System.BitConverter.ToUInt16(data, 14);
			this.ExtraAscentFlag = ((flags & 4096) != 0);
			this.ExtraDescentFlag = ((flags & 8192) != 0);
			this.GhostFlag = ((flags & 16384) != 0);
			// optionsLow has already been loaded, so HasXf reads the stored bit. A null map keeps
			// the raw index; otherwise the index is mapped, or becomes 0 when the has-format bit
			// is clear.
			if (xfMap == null)
			{
				this.xfIndex = flags & 4095;
				return;
			}
			if (this.HasXf())
			{
				this.xfIndex = xfMap.MapStandardIndex(flags & 4095);
				return;
			}
			this.xfIndex = 0;
		}
		internal RowRecord(int xf, bool hasXf, int height, bool customHeight, bool collapsed, bool hidden, int outlineLevel, bool ghost, bool extraAscent, bool extraDescent) : base(520, 0)
		{
			if (xf < 0 || xf > VbaStorageNames.MaxRowsForVersion() || !hasXf)
			{
				this.xfIndex = 0;
			}
			else
			{
				this.xfIndex = xf;
			}
			if (height < 0)
			{
				this.set_Height(0);
			}
			else if (height > 8192)
			{
				this.set_Height(8192);
			}
			else
			{
				this.set_Height((ushort)height);
			}
			// Bits 16, 32, 64 and 128 come from collapsed, hidden, customHeight and hasXf. The
			// outline level then fills bits 0-2, so a level of 9 is stored as 1.
			this.optionsLow = (byte)(((!collapsed) ? 0 : 16) | ((!hidden) ? 0 : 32) | ((!customHeight) ? 0 : 64) | ((!hasXf) ? 0 : 128));
			this.SetRowOutlineLevel(outlineLevel);
			this.optionsHigh = 1;
			this.ExtraAscentFlag = extraAscent;
			this.ExtraDescentFlag = extraDescent;
			this.GhostFlag = ghost;
		}
		internal RowRecord(int height) : base(520, 0)
		{
			this.FirstColumn = 0;
			this.LastColumn = 0;
			this.set_Height((ushort)height);
			this.optionsLow = 0;
			this.optionsHigh = 1;
			this.xfIndex = 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int get_XF()
		{
			// Without the has-format bit the stored index is ignored and 0 is returned.
			if (this.HasXf())
			{
				return this.xfIndex;
			}
			return 0;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_XF(int value)
		{
			// Setting an index also turns on the has-format bit, so get_XF returns it afterwards.
			this.optionsLow |= 128;
			this.optionsHigh |= 1;
			this.xfIndex = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal ushort get_Height()
		{
			return this.Height;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void set_Height(ushort value)
		{
			if (value > 8192)
			{
				value = 8192;
			}
			if (value < 0)
			{
				value = 0;
			}
			this.Height = value;
		}
		internal void SetCustomHeightFlag()
		{
			this.optionsLow |= 64;
		}
		internal void ClearCustomHeightFlag()
		{
			// Clears only bit 64; every other option bit is kept.
			this.optionsLow = (byte)(optionsLow & -65);
		}
		internal void ApplyCollapse(int level, TCollapseChildrenMode mode, bool isParent)
		{
			int rowOutlineLevel = this.GetRowOutlineLevel();
			// Rows outside any outline group are never changed.
			if (rowOutlineLevel == 0)
			{
				return;
			}
			bool flag = rowOutlineLevel >= level;
			if (!flag)
			{
				// A parent one level above the collapse level stays visible but is marked
				// collapsed. For example, with level 2 a parent row at level 1 is visible and
				// collapsed, while a non-parent row at level 1 becomes visible and not collapsed.
				if (isParent && rowOutlineLevel == level - 1)
				{
					this.optionsLow = (byte)(this.optionsLow & 223 | 16);
					return;
				}
				this.optionsLow = (byte)(optionsLow & -33 & -17);
				return;
			}
			else
			{
				// Rows at or below the collapse level are hidden. Parents also follow the mode;
				// any other mode leaves the collapsed bit as it was.
				this.optionsLow |= 32;
				if (isParent)
				{
					if (mode == TCollapseChildrenMode.Collapsed)
					{
						this.optionsLow |= 16;
					}
					if (mode == TCollapseChildrenMode.Expanded)
					{
						this.optionsLow = (byte)(optionsLow & -17);
						return;
					}
				}
				return;
			}
		}
		internal void SetHidden(bool value)
		{
			if (value)
			{
				this.optionsLow |= 32;
				return;
			}
			this.optionsLow = (byte)(optionsLow & -33);
		}
		internal bool HasAutoHeight()
		{
			// True when the custom-height bit is clear.
			return (this.optionsLow & 64) != 64;
		}
		internal bool IsCollapsed()
		{
			return (optionsLow & 16) == 16;
		}
		internal bool IsHidden()
		{
			return (optionsLow & 32) == 32;
		}
		internal bool HasXf()
		{
			return (optionsLow & 128) == 128;
		}
		internal bool IsDifferent(int defaultHeight, bool defaultExpanded)
		{
			bool expanded = (optionsLow & 32) != 0;
			bool expandedDiffers = defaultExpanded ^ expanded;
			// The row counts as different if any option bit besides 32 is set, if bit 32 does not
			// agree with defaultExpanded, if the high byte is not 1, or if the height differs.
			bool optionsDiffer = (optionsLow & -33) != 0 || expandedDiffers || this.optionsHigh != 1;
			return optionsDiffer || this.get_Height() != defaultHeight;
		}
		internal int GetOptionWord()
		{
			return this.optionsLow + (this.optionsHigh << 8);
		}
		internal void SetOptionWord(int value)
		{
			this.optionsLow = (byte)(value & 255);
			this.optionsHigh = (byte)(value >> 8 & 255);
		}
		internal void SetRowOutlineLevel(int level)
		{
			// Keeps bits 3-7 and replaces bits 0-2 with the level masked to 0-7.
			this.optionsLow = (byte)(optionsLow & -8 | (level & 7));
		}
		internal int GetRowOutlineLevel()
		{
			return optionsLow & 7;
		}
		internal void WriteClamped(IBinaryWriter writer, RecordWriteContext context, int minColumn, int maxColumn, int row)
		{
			// Columns are clamped only for this write and restored in finally, even if writing
			// throws. Example: span 2-300 with min 5 and max 255 is written as 5-256.
			int savedFirst = FirstColumn;
			int savedLast = LastColumn;
			try
			{
				if (FirstColumn < minColumn)
				{
					this.FirstColumn = (ushort)minColumn;
				}
				if (LastColumn > maxColumn + 1)
				{
					this.LastColumn = (ushort)(maxColumn + 1);
				}
				if (this.FirstColumn > this.LastColumn)
				{
					this.FirstColumn = this.LastColumn;
				}
				this.WriteTo(writer, context, row);
			}
			finally
			{
				this.FirstColumn = (ushort)savedFirst;
				this.LastColumn = (ushort)savedLast;
			}
		}
		protected override BiffRecord Clone(ObjectLinkInfo linkInfo)
		{
			return (RowRecord)base.Clone(linkInfo);
		}
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int row)
		{
			// The base writer emits Column, so it is loaded from FirstColumn first.
			this.Column = FirstColumn;
			base.WriteTo(writer, context, row);
			writer.WriteUInt16(this.LastColumn);
			ushort height = this.get_Height();
			if (height > 8192)
			{
				height = 8192;
			}
			writer.WriteUInt16(height);
			writer.WriteUInt16(0);
			writer.WriteUInt16(this.Reserved);
			writer.WriteUInt16((ushort)this.GetOptionWord());
			// Rows without the has-format bit are written with index 15; other rows have their
			// index mapped through the context.
			int xf = this.HasXf() ? context.MapXf(this.xfIndex) : 15;
			IndexLimits.CheckXfIndex(xf);
			writer.WriteUInt16(this.BuildFlags(xf));
		}
		internal ushort BuildFlags(int xf)
		{
			// The reverse of the constructor's decoding; the index is expected to fit below 4096
			// so it does not reach the flag bits.
			return (ushort)(xf + (this.ExtraAscentFlag ? 4096 : 0) + (this.ExtraDescentFlag ? 8192 : 0) + (this.GhostFlag ? 16384 : 0));
		}
		internal override void WriteBiff(BiffWriter writer, int row, WorkbookHelper helper)
		{
			base.WriteBiff(writer, row, helper);
			// The base record is always written; the short row layout follows only when
			// CanUseShortRecord allows it.
			if (!this.CanUseShortRecord(row))
			{
				return;
			}
			writer.WriteByteValue(8);
			writer.WriteUInt16((ushort)row);
			ushort height = this.get_Height();
			if (height > 8192)
			{
				height = 8192;
			}
			writer.WriteUInt16(height);
			ushort flags = 0;
			// Flag 1 is written only when the row is hidden and also has the has-format bit.
			if (this.HasXf() && this.IsHidden())
			{
				flags |= 1;
			}
			writer.WriteUInt16(flags);
			writer.WriteUInt16(helper.ClampSheetIndex(this.get_XF()));
		}
		internal override int GetDataSize()
		{
			// The 12 extra bytes are the last column, height, zero word, Reserved, option word and
			// flags word written by WriteTo.
			return base.GetDataSize() + 12;
		}
		internal override void Accept(ChartBuildContext context, int row, XlsWriterBase reader, ref SheetEntry entry)
		{
			// Rows are not registered while a virtual reader is active.
			if (reader.virtualReader != null)
			{
				return;
			}
			context.Rows.AddRow(row, this);
		}
		internal void AddAttachment(FormatItem attachment)
		{
			ObjectList.Add(ref this.Attachments, attachment);
		}
	}
}
