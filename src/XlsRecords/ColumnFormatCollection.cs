/*
 * Holds sheet-level record models and the sparse column store used while reading and writing
 * worksheet data. Column info records are expanded by ReadColumnInfo into one ColumnFormat per
 * column, kept in 257-slot blocks allocated on demand, changed by insert, delete, move, copy,
 * autofit and keep-together calls, and written back by grouping runs of identical neighbours into
 * single records. PaneRecord and SheetFormatRecord hold split and outline state; for example,
 * ApplyMaxOutlineLevel feeds the highest column outline level into the sheet format.
 * SheetNameTable keeps names mapped to positions as sheets are added, removed or renamed.
 * VirtualCellReader, with its per-sheet array-formula and shared-formula maps, raises an event for
 * each cell passed to BeginCell and lets the handler switch sheets or stop.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using FlexCel.Core;
using FlexCel.XlsAdapter;
using Support;

namespace XlsRecords
{
	/// <summary>
	/// Represents the Pane record.
	/// </summary>
	internal class PaneRecord : BiffRecord
	{
		/// <summary>
		/// Id given to the reading constructor, or a fixed default; returned by GetRecordId and
		/// used as the record key in WriteTo.
		/// </summary>
		internal int RecordCode;
		/// <summary>
		/// A split value of zero or less means no split on that axis; GetPanePosition and
		/// UpdateActivePane both test it that way.
		/// </summary>
		internal int SplitRow;
		internal int SplitColumn;
		internal int TopRow;
		internal int LeftColumn;
		/// <summary>
		/// Pane index; UpdateActivePane handles 0, 1 and 2 and treats 3 as the fallback.
		/// </summary>
		internal int ActivePane;

		internal PaneRecord()
		{
			RecordCode = 0x41;
		}

		/// <summary>
		/// Reads five 16-bit values at offsets 0, 2, 4, 6 and 8, so data needs at least 10 bytes;
		/// the column split comes before the row split, the same order both writers use.
		/// </summary>
		internal PaneRecord(int id, byte[] data)
		{
			RecordCode = id;
			SplitColumn = ByteBufferHelper.ReadUInt16(data, 0);
			SplitRow = ByteBufferHelper.ReadUInt16(data, 2);
			TopRow = ByteBufferHelper.ReadUInt16(data, 4);
			LeftColumn = ByteBufferHelper.ReadUInt16(data, 6);
			ActivePane = ByteBufferHelper.ReadUInt16(data, 8);
		}

		internal override int GetRecordId()
		{
			return RecordCode;
		}

		/// <summary>
		/// Moves the active pane to one that exists when a split is gone. With ActivePane 0,
		/// SplitColumn 0 and SplitRow 5 the result is 2; with SplitColumn 3 and SplitRow 0 it is 1;
		/// with both splits at zero it is 3. Pane 3 and any other value are left unchanged.
		/// </summary>
		internal void UpdateActivePane()
		{
			switch (ActivePane)
			{
				case 0:
					if (SplitColumn <= 0)
					{
						if (SplitRow <= 0) ActivePane = 3;
						else ActivePane = 2;
						return;
					}
					if (SplitRow <= 0) ActivePane = 1;
					return;

				case 2:
					if (SplitRow <= 0) ActivePane = 3;
					return;

				case 1:
					if (SplitColumn <= 0) ActivePane = 3;
					return;
			}
		}

		/// <summary>
		/// The position depends only on which splits are positive: SplitRow 0 with SplitColumn 2
		/// gives UpperRight, and both positive give LowerRight.
		/// </summary>
		internal TPanePosition GetPanePosition()
		{
			if (SplitRow <= 0)
			{
				if (SplitColumn <= 0) return TPanePosition.UpperLeft;
				return TPanePosition.UpperRight;
			}
			if (SplitColumn <= 0) return TPanePosition.LowerLeft;
			return TPanePosition.LowerRight;
		}

		/// <summary>
		/// Moves the splits after rows or columns are inserted or deleted, with rowCount and
		/// colCount as multipliers of the range size.
		/// </summary>
		internal void ShiftSplitForRange(TXlsCellRange range, int rowCount, int colCount, bool shiftSplit)
		{
			if (!shiftSplit) return;

			int oldRow = SplitRow;
			// The row split moves only when the range spans every column and starts above the
			// split. With the split at 10, rows 3 to 4 (RowCount 2) and rowCount -1, the split
			// becomes max(8, 3) = 8 and TopRow follows it.
			if (rowCount != 0 && range.Left <= 0 && range.Right >= FlxConsts.Max_Columns && range.Top < oldRow)
			{
				// The Math.Max keeps a large deletion from pushing the split above the range
				// start: split 10, rows 5 to 20 deleted gives max(-6, 5) = 5.
				SplitRow = Math.Max(oldRow + range.RowCount * rowCount, range.Top);
				TopRow = SplitRow;
			}

			int oldCol = SplitColumn;
			// The same rule applied to columns: the range must span every row and start left of
			// the column split.
			if (colCount != 0 && range.Top <= 0 && range.Bottom >= FlxConsts.Max_Rows && range.Left < oldCol)
			{
				SplitColumn = Math.Max(oldCol + range.ColCount * colCount, range.Left);
				LeftColumn = SplitColumn;
			}
		}

		/// <summary>
		/// Writes the four 16-bit values in the constructor's order, then the pane index as a
		/// single byte.
		/// </summary>
		internal override void WriteBiff(BiffWriter writer, int index, WorkbookHelper helper)
		{
			base.WriteBiff(writer, index, helper);
			writer.WriteByteValue(0x41);
			writer.WriteUInt16((ushort)SplitColumn);
			writer.WriteUInt16((ushort)SplitRow);
			writer.WriteUInt16((ushort)TopRow);
			writer.WriteUInt16((ushort)LeftColumn);
			writer.WriteByteValue((byte)ActivePane);
		}

		/// <summary>
		/// TopRow and LeftColumn are passed through IndexLimits before any bytes are written; the
		/// payload is five 16-bit values, matching the 10 bytes reported by GetDataSize.
		/// </summary>
		internal override void WriteTo(IBinaryWriter writer, RecordWriteContext context, int index)
		{
			IndexLimits.CheckRowIndex(TopRow);
			IndexLimits.CheckColIndex(LeftColumn);
			writer.WriteKeyedPair((ushort)RecordCode, (ushort)GetDataSize());
			writer.WriteUInt16((ushort)SplitColumn);
			writer.WriteUInt16((ushort)SplitRow);
			writer.WriteUInt16((ushort)TopRow);
			writer.WriteUInt16((ushort)LeftColumn);
			writer.WriteUInt16((ushort)ActivePane);
		}

		internal override int GetRecordSize()
		{
			// Adds 4 header bytes to the 10 data bytes, giving 14.
			return GetDataSize() + 4;
		}

		internal override int GetDataSize()
		{
			return 10;
		}

		protected override BiffRecord Clone(ObjectLinkInfo link)
		{
			// A member-wise copy is enough because every field is a value type.
			return (BiffRecord)MemberwiseClone();
		}

		internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
		{
			// Registers this record as the window's pane; a later pane record in the same build
			// replaces it.
			context.Window.Pane = this;
		}
	}

	/// <summary>
	/// Represents the default row and column outline settings of a sheet.
	/// </summary>
	internal class SheetFormatRecord : BiffRecord2
	{
		/// <summary>
		/// True only for the instance made by the parameterless constructor; records read from data
		/// start as false.
		/// </summary>
		internal bool IsDefaultSheetFormat;

		internal SheetFormatRecord(int id, byte[] data)
			: base(id, data)
		{
			IsDefaultSheetFormat = false;
		}

		/// <summary>
		/// Builds an 8-byte zeroed payload, so both outline levels and their companion words start
		/// at zero.
		/// </summary>
		internal SheetFormatRecord()
			: this(0x80, new byte[8])
		{
			IsDefaultSheetFormat = true;
		}

		internal int get_RowOutlineLevel()
		{
			// Returns the stored word, which the setter writes as level plus one, so setting 3
			// reads back as 4.
			return GetWord(4);
		}

		/// <summary>
		/// Zero or less clears both words. Levels 1 to 7 store 1 + value at offset 4 and 17 + (1 +
		/// value) * 12 at offset 0; for value 3 that is 4 and 65. Value 7 gives 8 and 113, the same
		/// pair every value of 8 or more is clamped to.
		/// </summary>
		internal void set_RowOutlineLevel(int value)
		{
			if (value <= 0)
			{
				SetWord(0, 0);
				SetWord(4, 0);
				return;
			}
			if (value < 8)
			{
				SetWord(0, 17 + (1 + value) * 12);
				SetWord(4, 1 + value);
				return;
			}
			SetWord(0, 113);
			SetWord(4, 8);
		}

		internal int get_ColOutlineLevel()
		{
			return GetWord(6);
		}

		/// <summary>
		/// Same scheme as the row setter, using words 2 and 6 instead of 0 and 4.
		/// </summary>
		internal void set_ColOutlineLevel(int value)
		{
			if (value <= 0)
			{
				SetWord(2, 0);
				SetWord(6, 0);
				return;
			}
			if (value < 8)
			{
				SetWord(2, 17 + (1 + value) * 12);
				SetWord(6, 1 + value);
				return;
			}
			SetWord(2, 113);
			SetWord(6, 8);
		}

		internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
		{
			context.Sheet.SheetFormat = this;
		}
	}

	/// <summary>
	/// Represents the COLINFO record.
	/// </summary>
	internal class ColumnInfoRecord : BiffRecord2
	{
		/// <summary>
		/// Optional map for translating the stored format index; when null, get_XF returns the raw
		/// word.
		/// </summary>
		private SharedStringTable2 xfMap;

		internal ColumnInfoRecord(int id, byte[] data, SharedStringTable2 aXfMap)
			: base(id, data)
		{
			xfMap = aXfMap;
		}

		internal int get_FirstColumn()
		{
			return GetWord(0);
		}

		internal int get_LastColumn()
		{
			return GetWord(2);
		}

		internal int get_Width()
		{
			return GetWord(4);
		}

		/// <summary>
		/// The format index sits at offset 6 and is translated through xfMap when one was given.
		/// </summary>
		internal int get_XF()
		{
			if (xfMap == null) return GetWord(6);
			return xfMap.MapStandardIndex(GetWord(6));
		}

		internal int get_Options()
		{
			return GetWord(8);
		}

		internal static int get_Length()
		{
			// Twelve bytes: the five words read here plus the trailing zero word that
			// WriteColumnInfo appends.
			return 12;
		}

		internal override void Accept(ChartBuildContext context, int index, XlsWriterBase writer, ref SheetEntry entry)
		{
			// Hands the record to the column store, which expands its column range into one entry
			// per column.
			context.Columns.ReadColumnInfo(this);
		}
	}

	/// <summary>
	/// Represents a column. Used internally to track column properties.
	/// </summary>
	internal class ColumnFormat
	{
		/// <summary>
		/// Width, XfIndex and Options are the only fields IsSameFormat compares and the only ones
		/// copied by CopyFrom and CopyColumns.
		/// </summary>
		internal int Width;
		internal int XfIndex;
		/// <summary>
		/// Bit 0x2 is what ApplyDefaultWidth tests before changing the width; bits 8 to 10 hold the
		/// outline level.
		/// </summary>
		internal int Options;

		/// <summary>
		/// The autofit and keep-together fields are set by ColumnFormatCollection and are not
		/// carried over when a column is copied.
		/// </summary>
		internal bool IsAutoFitWidth;
		internal bool IsAutoFitHeight;
		internal int KeepTogether;
		internal float AutoFitFactor;
		internal int AutoFitFirstRow;
		internal int AutoFitLastRow;
		internal int AutoFitRowCount;

		/// <summary>
		/// When widthSet is false the 0x2 bit is forced on; when true the options are kept exactly
		/// as given, which is how all copies are made.
		/// </summary>
		public ColumnFormat(int width, int xf, int options, bool widthSet)
		{
			Width = width;
			XfIndex = xf;
			Options = options;
			if (!widthSet) Options |= 2;
		}

		public int get_Width()
		{
			return Width;
		}

		/// <summary>
		/// Any explicit width assignment also sets bit 0x2, so ApplyDefaultWidth leaves this column
		/// alone afterwards.
		/// </summary>
		public void set_Width(int value)
		{
			Width = value;
			Options |= 2;
		}

		internal void SetColOutlineLevel(int level)
		{
			// Only the low three bits of the level are kept: level 9 stores 1, and level 3 on
			// Options 0x2 gives 0x302.
			Options = (Options & ~0x700) | ((level & 7) << 8);
		}

		internal int GetColOutlineLevel()
		{
			return ((Options >> 8) & 7);
		}

		/// <summary>
		/// Autofit and keep-together values are ignored, so columns differing only in those are
		/// merged into one record on write.
		/// </summary>
		internal bool IsSameFormat(ColumnFormat to)
		{
			if (to == null) return false;
			return Width == to.get_Width() && XfIndex == to.XfIndex && Options == to.Options;
		}

		/// <summary>
		/// Acts only when bit 0x2 is clear: with overriding off the bit is set and the width kept,
		/// otherwise the width becomes NewColWidth and the bit stays clear.
		/// </summary>
		internal void ApplyDefaultWidth(int DefColWidth, int NewColWidth, bool OverrideUserWidths)
		{
			if ((Options & 0x2) == 0)
			{
				if (!OverrideUserWidths) Options |= 2;
				else Width = NewColWidth;
			}

		}
	}

	/// <summary>
	/// Holds the columns (COLINFO records) of a worksheet.
	/// </summary>
	internal partial class ColumnFormatCollection
	{
		/// <summary>
		/// Format read from a record ending at column 256; WriteColumns reaches it through
		/// GetColumnOrAll when comparing at index 256.
		/// </summary>
		private ColumnFormat ColAll;
		/// <summary>
		/// Two-level sparse array: column i lives at Cols[i / 257][i % 257], so column 600 is block
		/// 2, slot 86.
		/// </summary>
		private ColumnFormat[][] Cols;

		/// <summary>
		/// StandardWidth starts at 8 and is set to -1 by Clear; AdaptedColWidth uses -1 for no
		/// adapted width.
		/// </summary>
		internal int StandardWidth;
		internal int AdaptedColWidth;
		internal bool AdaptiveWidth;
		internal bool UseFullWidth;
		internal WorkbookModel Workbook;

		internal ColumnFormatCollection(WorkbookModel aWorkbook, bool adaptiveWidth)
		{
			Workbook = aWorkbook;
			// The block count covers indexes 0 to Max_Columns + 1, the range Get and Add accept.
			Cols = new ColumnFormat[(int)Math.Ceiling((FlxConsts.Max_Columns + 2) / 257.0)][];

			StandardWidth = 8;
			AdaptedColWidth = -1;
			AdaptiveWidth = adaptiveWidth;
		}

		/// <summary>
		/// Out-of-range indexes and unallocated blocks both read as null.
		/// </summary>
		private ColumnFormat Get(int index)
		{
			if ((index < 0) || (index > FlxConsts.Max_Columns + 1)) return null;
			if (Cols[index / 257] == null) return null;
			return Cols[index / 257][index % 257];

		}

		/// <summary>
		/// Out-of-range indexes are ignored, and storing null into a block that does not exist
		/// returns early so no block is allocated just to clear a slot.
		/// </summary>
		internal void Add(int index, ColumnFormat value)
		{
			if ((index < 0) || (index > FlxConsts.Max_Columns + 1)) return;
			ColumnFormat[] row = Cols[index / 257];
			if (value == null && row == null) return;
			if (row == null) Cols[index / 257] = new ColumnFormat[257];
			Cols[index / 257][index % 257] = value;
		}

		internal ColumnFormat this[int index]
		{
			get {return Get(index);}
			set { Add(index, value);}
		}

		/// <summary>
		/// Precedence: full width gives 256, then the adapted width, then StandardWidth converted
		/// by ExcelMetrics, and a negative StandardWidth, as after Clear, falls back to 8
		/// converted.
		/// </summary>
		internal int get_DefaultWidth()
		{
			if (UseFullWidth) return 256;
			if (IsAdaptedWidth()) return AdaptedColWidth;
			if (StandardWidth >= 0) return ExcelMetrics.DefColWidthAdapt(StandardWidth);
			return ExcelMetrics.DefColWidthAdapt(8);
		}

		/// <summary>
		/// In adaptive mode the override decision is taken before StandardWidth is reset to 8, the
		/// new width is pushed to every column whose 0x2 bit is clear, and only then is it stored.
		/// Otherwise the adapted width is dropped and the value is converted back to a standard
		/// width.
		/// </summary>
		internal void set_DefaultWidth(int value)
		{
			if (AdaptiveWidth)
			{
				bool overrideUserWidths = IsAdaptedWidth();
				StandardWidth = 8;
				ApplyDefaultWidthToAll(AdaptedColWidth, value, overrideUserWidths);
				AdaptedColWidth = value;
				return;
			}

			AdaptedColWidth = -1;
			StandardWidth = ExcelMetrics.StdWidthFromAdapted(value);
		}

		private bool IsAdaptedWidth()
		{
			// An adapted width counts only in adaptive mode, when one is set and the standard
			// width is unset or still at 8.
			return AdaptiveWidth && AdaptedColWidth >= 0 && (StandardWidth < 0 || StandardWidth == 8);
		}

		/// <summary>
		/// Drops every block; ColAll and the width mode flags are left as they are.
		/// </summary>
		internal void Clear()
		{
			StandardWidth = -1;
			AdaptedColWidth = -1;
			for (int i = Cols.Length - 1; i >= 0; i--)
			{
				Cols[i] = null;
			}
		}

		internal void CopyFrom(ColumnFormatCollection source)
		{
			StandardWidth = source.StandardWidth;
			AdaptedColWidth = source.AdaptedColWidth;
			// Both collections sharing one block array is reported as an internal error.
			if (source.Cols == Cols) ErrorHandler.ThrowException(XlsErr.ErrInternal);

			// Each format is rebuilt with widthSet true so Options is copied bit for bit; autofit
			// and keep-together fields are not copied.
			if (source.ColAll != null) ColAll = new ColumnFormat(source.ColAll.get_Width(), source.ColAll.XfIndex, source.ColAll.Options, true);

			for (int i = Cols.Length - 1; i >= 0; i--)
			{
				ColumnFormat[] row = source.Cols[i];
				// Blocks that are null in the source leave this collection's block at that
				// position unchanged.
				if (row != null)
				{
					Cols[i] = new ColumnFormat[row.Length];
					for (int j = row.Length - 1 ; j >=0; j--)
					{
						if (row[j] != null) Cols[i][j] = new ColumnFormat(row[j].get_Width(), row[j].XfIndex, row[j].Options, true); 
					}
				}
			}

		}

		/// <summary>
		/// A missing column is first created with the current default width, format 0 and options
		/// 0; isHeight picks which flag is set, while factor and row range are stored either way.
		/// </summary>
		internal void MarkColForAutofit(int col, bool autofit, float factor, int firstRow, int lastRow, int rowCount, bool isHeight)
		{
			if (this[col] == null) Add(col, new ColumnFormat(get_DefaultWidth(), 0, 0, true));

			ColumnFormat column = this[col];
			if (isHeight) column.IsAutoFitHeight = autofit;
			else column.IsAutoFitWidth = autofit;

			column.AutoFitFactor = factor;
			column.AutoFitFirstRow = firstRow;
			column.AutoFitLastRow = lastRow;
			column.AutoFitRowCount = rowCount;
		}

		/// <summary>
		/// lastCol is exclusive. A level of 0 never creates columns, and an existing level is only
		/// raised unless replaceLevel is set: existing 2 with level 1 and no replace stays 2.
		/// </summary>
		internal void KeepColsTogether(int firstCol, int lastCol, int level, bool replaceLevel)
		{
			for (int i = firstCol; i < lastCol; i++)
			{
				if (this[i] == null)
				{
					if (level == 0) continue;
					this[i] = new ColumnFormat(get_DefaultWidth(), 0, 0, true);
				}

				if (replaceLevel || this[i].KeepTogether < level) this[i].KeepTogether = level;
			}
		}

		internal int GetKeepColsTogether(int col)
		{
			if (this[col] == null) return 0;
			return this[col].KeepTogether;
		}

		/// <summary>
		/// Scans indexes 0 to get_ColCount() - 1, stopping at the first nonzero level.
		/// </summary>
		internal bool HasKeepColsTogether()
		{
			for (int i = 0; i < get_ColCount(); i++)
			{
				if (this[i] != null && this[i].KeepTogether != 0) return true;
			}
			return false;
		}

		/// <summary>
		/// A last column of 256 also sets ColAll and trims the range to 255. Invalid ranges are
		/// then ignored, after ColAll may already have been set. Each column gets its own instance:
		/// columns 3 to 5 become three ColumnFormat objects.
		/// </summary>
		internal void ReadColumnInfo(ColumnInfoRecord record)
		{
			int lastColumn = record.get_LastColumn();
			if (lastColumn == 256)
			{
				ColAll = new ColumnFormat(record.get_Width(), record.get_XF(), record.get_Options(), true);
				lastColumn--;
			}

			if (record.get_FirstColumn() < 0 || lastColumn > 255 || record.get_FirstColumn() > lastColumn) return;

			for (int i = record.get_FirstColumn(); i <= lastColumn; i++)
			{
				Add(i, new ColumnFormat(record.get_Width(), record.get_XF(), record.get_Options(), true));
			}
		}

		/// <summary>
		/// Writes six 16-bit values, the 12 bytes of get_Length, with the format index translated
		/// by the context. this[firstCol] must be non-null, which WriteColumns ensures.
		/// </summary>
		private void WriteColumnInfo(int firstCol, int lastCol, IBinaryWriter writer, RecordWriteContext context)
		{
			writer.WriteKeyedPair(125, (ushort)ColumnInfoRecord.get_Length());
			writer.WriteUInt16((ushort)firstCol);
			writer.WriteUInt16((ushort)lastCol);
			writer.WriteUInt16((ushort)this[firstCol].get_Width());
			writer.WriteUInt16(context.GetBiffXfIndex(this[firstCol].XfIndex));
			writer.WriteUInt16((ushort)this[firstCol].Options);
			writer.WriteUInt16(0);
		}

		/// <summary>
		/// Ranges starting above 255 are dropped and the end is clamped to 255. An empty first
		/// column writes fixed placeholder values, and only bit 1 of Options is written.
		/// </summary>
		private void WriteColumnInfoBiff(int firstCol, int lastCol, BiffWriter writer, WorkbookHelper helper)
		{
			if (firstCol > 255) return;
			if (lastCol > 255) lastCol = 255;
			writer.WriteByteValue(125);
			writer.WriteUInt16((ushort)firstCol);
			writer.WriteUInt16((ushort)lastCol);
			if (this[firstCol] == null)
			{
				writer.WriteUInt16(0x900);
				writer.WriteUInt16(0);
				writer.WriteByteValue(0);
				return;
			}
			writer.WriteUInt16((ushort)this[firstCol].get_Width());
			writer.WriteUInt16(helper.ClampSheetIndex(this[firstCol].XfIndex));
			writer.WriteByteValue((byte)(this[firstCol].Options & 1));

		}

		private ColumnFormat GetColumnOrAll(int col)
		{
			// Index 256 stands for the whole-sheet format kept in ColAll rather than a slot in
			// Cols.
			if (col == 256) return ColAll;
			return this[col];
		}

		internal void WriteDefaultColWidth(IBinaryWriter OutStream, RecordWriteContext context)
		{
			DefaultColumnWidthRecord.WriteDefaultWidth(OutStream, StandardWidth);
		}

		/// <summary>
		/// Serves both to write and to measure: with a null stream it only adds up the sizes, which
		/// is how GetColumnInfoSize uses it.
		/// </summary>
		private long WriteColumns(IBinaryWriter OutStream, RecordWriteContext context, int Left, int Right)
		{
			long ret = 0;
			if (OutStream != null) DefaultColumnWidthRecord.WriteDefaultWidth(OutStream, StandardWidth);
			// The default width record counts toward the size even when nothing is written.
			ret += ValueRecord.GetDataLength();

			int i = Left, lasti = i;
			while (i <= Right)
			{
				// Empty columns are skipped, so only stored columns produce records.
				if (this[i] == null) {i++; continue;}

				// Extends the run while following columns have the same width, format and options.
				// Columns 2, 3 and 4 equal with 5 different give one record for 2 to 4, then the
				// scan resumes at 5.
				lasti = i + 1;
				while (lasti <= Right && ((GetColumnOrAll(lasti) != null) && GetColumnOrAll(lasti).IsSameFormat(this[i]))) lasti++;

				// Runs starting above 255 are neither written nor counted; each written record
				// adds 4 header bytes plus 12.
				if (i <= 255)
				{
					if (OutStream != null) WriteColumnInfo(i, lasti -1, OutStream, context);
					ret += 4 + ColumnInfoRecord.get_Length();
				}

				i = lasti;
			}
		
			return ret;
		}

		internal void WriteColumnsInRange(IBinaryWriter OutStream, RecordWriteContext context, TXlsCellRange Range)
		{
			int Left = Range == null ? 0: Range.Left;
			// A null range covers 0 to 256, so the ColAll slot takes part in run comparison.
			int Right = Range == null ? 256: Range.Right;
			WriteColumns(OutStream, context, Left, Right);
		}

		/// <summary>
		/// Two nulls count as equal, so WriteColumnFormats also merges runs of empty columns.
		/// </summary>
		private static bool IsSameColumn(ColumnFormat best, ColumnFormat current)
		{
			if (best == null)
			{
				if (current == null) return true;
				else return false;
			}
			if (current == null) return false;

			return best.IsSameFormat(current);
		}

		/// <summary>
		/// Writes col info records to outstream.
		/// </summary>
		internal void WriteColumnFormats(BiffWriter OutStream, WorkbookHelper helper)
		{
			// Unlike WriteColumns, empty runs are written too, with the placeholder values from
			// WriteColumnInfoBiff. Columns 0 and 1 empty, 2 set and the rest empty give records
			// for 0 to 1, 2 to 2, and 3 to 255 clamped from 256.
			DefaultColumnWidthRecord.WriteDefaultWidthBiff(OutStream, StandardWidth);

			int Left = 0;
			int Right = 256;

			int i = Left, lasti = i;

			while (i <= Right)
			{
				lasti = i + 1;
				while (lasti <= Right && (IsSameColumn(this[lasti], this[i]))) lasti++;

				if (OutStream != null) WriteColumnInfoBiff(i, lasti - 1, OutStream, helper);

				i = lasti;
			}

			if (i < Right && OutStream != null) WriteColumnInfoBiff(i, 255, OutStream, helper);
		}

		internal long GetColumnInfoSize(TXlsCellRange Range)
		{
			int Left = Range == null ? 0: Range.Left;
			int Right = Range == null ? 256: Range.Right;
			// Same traversal as WriteColumnsInRange with no stream, so the size always matches
			// what would be written for that range.
			return WriteColumns(null, default(RecordWriteContext), Left, Right);
		}

		internal int GetDefaultWidthSize()
		{
			int ret = 0;
			// Non-zero under exactly the condition in which WriteStandardWidth writes its record.
			if (AdaptiveWidth && AdaptedColWidth >= 0) ret = 6;
			return ret;
		}

		/// <summary>
		/// Highest occupied index, found by scanning blocks and slots from the end; -1 when empty.
		/// A lone column 600 gives 600.
		/// </summary>
		private int SheetColCount
		{
			get
			{
				for (int i = Cols.Length - 1; i >= 0; i--)
				{
					if (Cols[i] != null)
						for (int j = Cols[i].Length - 1; j >= 0; j--)
						{
							if (Cols[i][j] != null) return (i * 257 + j);
						}
				}

				return -1;
			}

		}

		public int get_ColCount()
		{
			int ret = SheetColCount + 1;
			// Capped because index Max_Columns + 1 can also hold a format.
			if (ret > FlxConsts.Max_Columns + 1) return FlxConsts.Max_Columns + 1;
			return ret;
		}

		/// <summary>
		/// Shifts the columns after the deleted span left, then clears the tail. With 10 columns,
		/// Left 2 and count 3, columns 5 to 9 move to 2 to 6 and 7 to 9 are cleared.
		/// </summary>
		private void DeleteColumns(int Left, int count)
		{
			int colCount = SheetColCount + 1;

			for (int i = Left; i < colCount - count ; i++)
			{
				this[i] = this[i + count];
			}
			// Math.Max keeps the clearing from touching columns left of the deleted span when
			// fewer columns remain than count.
			for (int i = Math.Max(Left, colCount - count); i < colCount; i++)
			{
				this[i] = null;
			}
		}

		/// <summary>
		/// Copies from the highest column downwards so nothing is overwritten before it moves;
		/// targets past Max_Columns + 1 are dropped by Add.
		/// </summary>
		private void InsertColumns(int Left, int count)
		{
			int ColCount = SheetColCount + 1;

			for (int i = ColCount - 1 ; i >= Left; i--)
			{
				this[i + count] = this[i]; 
			}

			// Opens the gap by clearing the inserted columns.
			for (int i = Left; i < Left + count; i++) this[i] = null;
		}

		internal void ShiftColumnsByRange(TXlsCellRange Range, int addCols, ObjectLinkInfo Sheet)
		{
			// Only acts when Sheet.FirstIndex equals Sheet.ObjectId.
			if (Sheet.FirstIndex != Sheet.ObjectId) return;


			// addCols is a multiplier of the range width; a negative value deletes.
			int count = Range.ColCount * addCols;
			if (addCols < 0) 
			{DeleteColumns(Range.Left, -count); return;}

			// Inserting past the last column throws, reporting the requested and maximum positions
			// one-based.
			if (Range.Left + count > FlxConsts.Max_Columns) ErrorHandler.ThrowException(XlsErr.ErrInsertingColsOutOfRange, (Range.Left + count + 1), FlxConsts.Max_Columns + 1);

			InsertColumns(Range.Left, count);
		}

		internal void MoveColumns(TXlsCellRange Range, int SourceAddress, ObjectLinkInfo Sheet)
		{
			if (Sheet.FirstIndex != Sheet.ObjectId) return;
			if (SourceAddress == Range.Left) return;

			for (int i = Range.Left; i <= Range.Right; i++)
			{
				// Picks the copy direction so no column is overwritten before it is read:
				// ascending when moving left, descending from Right when moving right. Range 5 to
				// 7 moved to 2 fills 2, 3 and 4 and clears 5, 6 and 7.
				int col = (Range.Left > SourceAddress)? i: Range.Left - i + Range.Right;
				this[col + SourceAddress - Range.Left] = this[col];
				this[col] = null;

			}
		}

		internal void CopyColumns(TXlsCellRange Source, int TargetAddress, int rowCount, ObjectLinkInfo Sheet)
		{
			// rowCount is the number of side-by-side repetitions: source 2 to 3 with target 10 and
			// rowCount 2 fills 10, 11, 12 and 13.
			for (int j = 0; j < rowCount; j++)
			{
				for (int i = Source.Left; i <= Source.Right; i++)
				{
					ColumnFormat c = this[i];
					int ColIndex = TargetAddress + i - Source.Left + j * Source.ColCount;
					// Empty source columns leave targets unchanged, and copies keep only width,
					// format and options.
					if (c != null && ColIndex >= 0 && ColIndex <= FlxConsts.Max_Columns + 1)
						this[ColIndex] = new ColumnFormat(c.get_Width(), c.XfIndex, c.Options, true);
				}
			}
		}

		/// <summary>
		/// Takes the highest outline level over every stored column, excluding ColAll, and hands it
		/// to the sheet format, which stores it plus one along with a derived companion word.
		/// </summary>
		internal void ApplyMaxOutlineLevel(SheetFormatRecord SheetFormat)
		{
			int ColumnCount = 0;
			for (int i = 0; i < Cols.Length; i++)
			{
				if (Cols[i] != null)
				{
					for (int j = 0; j < Cols[i].Length; j++)
					{
						ColumnFormat col = Cols[i][j];
						if (col != null)
						{
							int ColOutLevel = col.GetColOutlineLevel();
							if (ColOutLevel > ColumnCount) ColumnCount = ColOutLevel;
						}
					}
				}
			}

			SheetFormat.set_ColOutlineLevel(ColumnCount);
		}

		/// <summary>
		/// Resets width if none has been set by user.
		/// </summary>
		/// <param name="oldColWidth">Previous default width.</param>
		/// <param name="newColWidth">Width to assign.</param>
		/// <param name="overrideUserWidths">When false, the current width is kept and marked as set.</param>
		internal void ApplyDefaultWidthToAll(int oldColWidth, int newColWidth, bool overrideUserWidths)
		{
			// Visits every stored column but not ColAll; each column decides through its own 0x2
			// bit whether its width changes.
			for (int i = 0; i < Cols.Length; i++)
			{
				if (Cols[i] != null)
				{
					for (int j = 0; j < Cols[i].Length; j++)
					{
						ColumnFormat col = Cols[i][j];
						if (col != null)
						{
							col.ApplyDefaultWidth(oldColWidth, newColWidth, overrideUserWidths);
						}
					}
				}
			}
		}

		internal void WriteStandardWidth(IBinaryWriter t)
		{
			// Writes the adapted width only in adaptive mode and only when one has been set.
			if (!AdaptiveWidth || AdaptedColWidth < 0) return;
			t.WriteKeyedPair(0x99, 2);
			t.WriteUInt16((ushort)AdaptedColWidth);
		}
	}

	/// <summary>
	/// Maps sheet names to their indexes.
	/// </summary>
	internal class SheetNameTable
	{
		/// <summary>
		/// Maps each sheet name to its position; the values are kept in step by ShiftIndexes as
		/// sheets come and go.
		/// </summary>
		protected CaseInsensitiveCounts SheetIndexMap;

		internal SheetNameTable()
		{
			SheetIndexMap = new CaseInsensitiveCounts();
		}

		internal int this[string name]
		{
			get 
			{
				int ret;
				// Unknown names give -1 here, whereas GetSheetIndex throws.
				if (!SheetIndexMap.TryGetValue(name, out ret)) return -1;
				return ret;
			}
		}

		/// <summary>
		/// Duplicate names throw before anything changes. The shift runs before the new name enters
		/// the map, so only names already present move.
		/// </summary>
		internal void Add(SheetNameList Globals, int sheetIndex, string Name, int address)
		{
			if (SheetIndexMap.ContainsKey(Name)) ErrorHandler.ThrowException(XlsErr.ErrSameName, Name);
			ShiftIndexes(Globals, sheetIndex, 1);
			SheetIndexMap.Add(Name, address);
		}

		/// <summary>
		/// Cuts to 31 characters, replaces the listed characters, turns an empty result into one
		/// space and a trailing apostrophe into an underscore: "Q1/Q2:Total'" becomes
		/// "Q1_Q2.Total_".
		/// </summary>
		internal static string SanitizeSheetName(string name)
		{
			string ret = name.Substring(0,Math.Min(31, name.Length));
			ret = ret.Replace("/", "_").Replace("\\", "_").Replace("?", "_")
				.Replace("[", "_").Replace("]", "_").Replace("*", "_").Replace(":", ".");
		
			if (ret.Length == 0) ret = " ";
			//Can't end with '
			if (ret.EndsWith("'")) ret = ret.Substring(0, ret.Length - 1) + '_';
			
			return ret;
		}

		/// <summary>
		/// Numbering starts at the current count plus one and climbs until a free name appears:
		/// root "Sheet" with 3 names and "Sheet4" taken gives "Sheet5".
		/// </summary>
		internal string AddUniqueSheet(SheetNameList Globals, int sheetIndex, string root, int address)
		{
			int i = SheetIndexMap.Count + 1;
			string name;
			do 
			{
				name = root + i.ToString(CultureInfo.InvariantCulture);
				i++;
			} while (SheetIndexMap.ContainsKey(name));

			Add(Globals, sheetIndex, name, address);
			return name;

		}

		/// <summary>
		/// Removes the name first, then moves every later sheet down one, starting after the
		/// deleted position.
		/// </summary>
		internal void DeleteSheet(string name, SheetNameList Globals, int sheetIndex)
		{
			SheetIndexMap.Remove(name);
			ShiftIndexes(Globals, sheetIndex + 1, -1);
		}

		private void ShiftIndexes(SheetNameList Globals, int sheetIndex, int delta)
		{
			// A null list skips shifting, which RenameSheet relies on; otherwise every name read
			// from the list must already be in the map.
			if (Globals == null) return;
			for (int i = sheetIndex; i < Globals.Count; i++)
			{
				var sn = Globals[i].SheetName;
				SheetIndexMap[sn] += delta;
			}
		}


		/// <summary>
		/// Reads the old position, checks the new name before removing the old one so a clash
		/// leaves the map intact, then re-adds under the new name without shifting.
		/// </summary>
		internal void RenameSheet(string oldName, string newName)
		{
			if (oldName == newName) return;

			int val = SheetIndexMap[oldName];
			if (SheetIndexMap.ContainsKey(newName)) ErrorHandler.ThrowException(XlsErr.ErrSameName, newName);
			SheetIndexMap.Remove(oldName);

			Add(null, 0, newName, val);
		}

		internal int GetSheetIndex(string name)
		{
			int ret;
			if (!SheetIndexMap.TryGetValue(name, out ret)) FlxMessages.ThrowException(FlxErr.ErrSheetNameNotFound, name);
			return ret;
		}
	}

	/// <summary>
	/// Keeps the array formulas and data tables of the current sheet by cell.
	/// </summary>
	internal class SheetCellFormulas : ISheetAccess
	{
		private ExcelFile workbook;
		private SheetHost sheetHost;
		/// <summary>
		/// Array formulas and data tables live in separate maps keyed by cell, so one cell can
		/// appear in both.
		/// </summary>
		private Dictionary<CellKey, FormulaRecord> formulas;
		private Dictionary<CellKey, FormulaRecord> tables;

		internal SheetCellFormulas(ExcelFile aWorkbook, SheetHost aSheetHost)
		{
			sheetHost = aSheetHost;
			workbook = aWorkbook;

			formulas = new Dictionary<CellKey, FormulaRecord>();
			tables = new Dictionary<CellKey, FormulaRecord>();
		}

		/// <summary>
		/// Returns false both when the cell has no entry and when its record carries no array
		/// formula.
		/// </summary>
		public bool TryGetFormula(int row, int col, out ArrayFormulaRecord result)
		{
			result = null;
			FormulaRecord Fmt;
			if (!formulas.TryGetValue(new CellKey(row, col), out Fmt)) return false;

			result = Fmt.ArrayFormula();
			return result != null;
		}

		public bool TryGetTable(int row, int col, out RangeShiftRecord result)
		{
			result = null;
			FormulaRecord Fmt;
			if (!tables.TryGetValue(new CellKey(row, col), out Fmt)) return false;

			result = Fmt.DataTable();
			return result != null;	
		}

		/// <summary>
		/// Yields the parsed tokens of the cell's array formula, or null when there is none.
		/// </summary>
		public ParsedTokens GetFormulaResult(int row, int col)
		{
			FormulaRecord tmp;
			if (!formulas.TryGetValue(new CellKey(row, col), out tmp)) return null;
			ArrayFormulaRecord p = tmp.ArrayFormula();
			if (p == null) return null;
			return p.Formula;
		}

		public RangeShiftRecord GetTable(int row, int col)
		{
			FormulaRecord tmp;
			if (!tables.TryGetValue(new CellKey(row, col), out tmp)) return null;
			RangeShiftRecord result = tmp.DataTable();
			if (result == null) return null;
			return result;
		}

		public ExcelFile Workbook
		{
			get {return workbook;}
		}

		public WorkbookModel get_FormatContext()
		{
			return sheetHost.GetWorkbookModel();
		}

		public WorkbookModel GetGlobals()
		{
			return get_FormatContext();
		}

		public void AddFormula(int row, int col, FormulaRecord Item)
		{
			// Dictionary.Add throws on a second entry for the same cell; ClearSheet empties both
			// maps between sheets.
			formulas.Add(new CellKey(row, col), Item);
		}

		public void AddTable(int row, int col, FormulaRecord Item)
		{
			tables.Add(new CellKey(row, col), Item);
		}

		public void ClearSheet()
		{
			formulas.Clear();
			tables.Clear();
		}


	}

	/// <summary>
	/// Maps every cell of a shared formula range, except the first one, to its source formula.
	/// </summary>
	internal class SharedFormulaMap
	{
		private Dictionary<CellKey, FormulaRecord> Sh;

		public SharedFormulaMap()
		{
			Sh = new Dictionary<CellKey, FormulaRecord>();
		}

		/// <summary>
		/// Every cell of the range except the top-left one maps to the source: rows 0 to 1 and
		/// columns 0 to 1 add three entries. A cell already mapped makes Dictionary.Add throw.
		/// </summary>
		public void Add(TXlsCellRange aRange, FormulaRecord Source)
		{

			for (int r = aRange.Top; r <= aRange.Bottom; r++)
			{
				for (int c = aRange.Left; c <= aRange.Right; c++)
				{
					if (r == aRange.Top && c == aRange.Left) continue;

					Sh.Add(new CellKey(r,c), Source);
				}
			}
		}

		public FormulaRecord GetSharedFormula(int row, int col)
		{
			FormulaRecord source;
			if (!Sh.TryGetValue(new CellKey(row,col), out source)) return null;
			return source;
		}

		internal void ClearSheet()
		{
			Sh.Clear();
		}
	}

	/// <summary>
	/// Tracks one pending cell and reports it through the workbook's event only when the next cell
	/// arrives or ReadSheet is called.
	/// </summary>
	internal class VirtualCellReader
	{

		int CurrentSheet;
		int CurrentRow;
		int CurrentCol;
		/// <summary>
		/// Cell captured by BeginCell and not yet reported; CurrentSheet, CurrentRow and CurrentCol
		/// hold its position until then.
		/// </summary>
		CellRecord NextCell;
		/// <summary>
		/// Set when the handler returns an empty next sheet after changing it, or at start when
		/// none is given; get_ShouldSkipSheet reads it.
		/// </summary>
		internal bool StopRequested;
		internal bool SheetChanged;
		internal string NextSheet;

		string[] SheetNames;
		ExcelFile Workbook;

		public SheetCellFormulas FormulaStore;
		SharedFormulaMap CellMap;

		public VirtualCellReader(ExcelFile aWorkbook, SheetHost aSheetHost)
		{
			FormulaStore = new SheetCellFormulas(aWorkbook, aSheetHost);
			CellMap = new SharedFormulaMap();
			Workbook = aWorkbook;
		}

		public void ClearSheet()
		{
			FormulaStore.ClearSheet();
			CellMap.ClearSheet();
		}

		/// <summary>
		/// Reports the previous pending cell before storing the new one; sheet is one-based, so
		/// sheet - 1 indexes the name array.
		/// </summary>
		internal void BeginCell(int sheet, int row, int col, CellRecord nextCell)
		{
			ReadSheet(sheet - 1);
			CurrentSheet = sheet;
			CurrentRow = row;
			CurrentCol = col;
			NextCell = nextCell;
		}

		internal void ReadSheet(int aNextSheet)
		{
			// The cell value is computed through FormulaStore so array formulas can be resolved
			// when it is reported.
			if (NextCell != null)
			{
				GetSheetNames();
				// An index past the last sheet gives a null next-sheet name.
				string NextSheetName = (aNextSheet >= SheetNames.Length? null: SheetNames[aNextSheet]);
				VirtualCellReadEventArgs eventArgs = new VirtualCellReadEventArgs(
					new CellValue(CurrentSheet, CurrentRow, CurrentCol, NextCell.GetValue(FormulaStore), NextCell.XF), 
					NextSheetName, SheetNames);

				Workbook.OnVirtualCellRead(Workbook, eventArgs);
				NextSheet = eventArgs.NextSheet;
				// A handler that changes the proposed next sheet marks the sheet as changed, and
				// changing it to empty requests a stop.
				if (NextSheet != NextSheetName) SheetChanged = true;
				if (SheetChanged && string.IsNullOrEmpty(NextSheet)) StopRequested = true;
				NextCell = null;
				return;
			}

			// With no pending cell the next sheet is just looked up, without raising an event.
			GetSheetNames();
			NextSheet = (aNextSheet >= SheetNames.Length? null: SheetNames[aNextSheet]);
		}

		private void GetSheetNames()
		{
			// Names are read once, using one-based sheet numbers, and the cached array is not
			// refreshed afterwards.
			if (SheetNames != null) return;
			SheetNames = new string[Workbook.SheetCount];
			for (int i = 0; i < Workbook.SheetCount; i++)
			{
				SheetNames[i] = Workbook.GetSheetName(i + 1);
			}
		}

		internal void AddSharedFormula(TXlsCellRange Area, FormulaRecord Source)
		{
			CellMap.Add(Area, Source);
		}

		internal FormulaRecord GetCellFormulaCopy(int Row, int Col)
		{
			// Only cells registered through AddSharedFormula have a source, so the top-left cell
			// of a shared range returns null.
			FormulaRecord Source = CellMap.GetSharedFormula(Row, Col);
			if (Source == null) return null;

			// Builds a new record at the requested cell with a copy of the source tokens, so
			// changing it leaves the shared source untouched.
			FormulaRecord Tmp = new FormulaRecord(Source.Id, Row, Col, null, Source.XF, Source.GetTokensCopy(), null, null, Source.Flags, false, 0, Source.ShouldAssign);


			return Tmp;
		}

		internal void StartReading()
		{
			VirtualCellStartReadingEventArgs eventArgs = new VirtualCellStartReadingEventArgs(Workbook);
			Workbook.OnVirtualCellStartReading(Workbook, eventArgs);
			// A start event handler that names no first sheet stops reading before any cell.
			StopRequested = string.IsNullOrEmpty(eventArgs.NextSheet);
			this.NextSheet = eventArgs.NextSheet;
		}

		public bool get_ShouldSkipSheet()
		{
			return StopRequested || SheetChanged;
		}
	}

	internal abstract class XlsWriterBase
	{
		/// <summary>
		/// State shared by the sheet writers and the records they build, set once in the
		/// constructor.
		/// </summary>
		internal RecordHeader writeState;
		internal SharedStringTable config;
		internal IFlexCelFontList FontList;
		internal PasswordHolder recordWriter;
		internal uint Position;
		internal int RecordSize;
		internal TXlsBiffVersion BiffVersion;
		protected SharedStringTable2 xfTable;
		internal NamedRangeList formats;
		internal VirtualCellReader virtualReader;
		internal FormulaOptions sharedStrings;

		internal abstract BiffRecord AddFormat(out int aAdded, bool aNewFormats);
		internal abstract BiffRecord CreateRecord();
		internal abstract void FinishSheet();

		public abstract ProtectionKind RecordFormat { get; }

		protected XlsWriterBase(SharedStringTable aConfig, IFlexCelFontList aFontList, PasswordHolder aRecordWriter, TXlsBiffVersion aBiffVersion, SharedStringTable2 aXfTable, NamedRangeList aFormats, VirtualCellReader aVirtualReader, FormulaOptions aSharedStrings)
		{
			writeState = new RecordHeader();
			config = aConfig;
			FontList = aFontList;
			recordWriter = aRecordWriter; 
			BiffVersion = aBiffVersion;
			xfTable = aXfTable;
			formats = aFormats;
			virtualReader = aVirtualReader;
			sharedStrings = aSharedStrings;
		}

		/// <summary>
		/// Convenience overload that discards the index reported by the abstract AddFormat.
		/// </summary>
		internal BiffRecord AddFormat(bool aNewFormats)
		{
			int DummyIndex = 0;
			return AddFormat(out DummyIndex, aNewFormats);
		}
	}

	internal abstract class SheetWriterBase: XlsWriterBase
	{
		internal abstract bool HasNextRecord { get; }
		internal abstract void SeekToSheetPart(int sheetIndex, WorkbookModel workbook);

		protected SheetWriterBase(SharedStringTable aConfig, IFlexCelFontList aFontList, PasswordHolder aRecordWriter, TXlsBiffVersion aBiffVersion, SharedStringTable2 aXfTable, NamedRangeList aFormats, VirtualCellReader aVirtualReader, FormulaOptions aSharedStrings)
			: base(aConfig, aFontList, aRecordWriter, aBiffVersion, aXfTable, aFormats, aVirtualReader, aSharedStrings)
		{
		}

		internal void ResetSheetCache()
		{
			// Clears the per-sheet formula and shared-formula maps between sheets; there may be no
			// reader.
			if (virtualReader != null) virtualReader.ClearSheet();
		}

		/// <summary>
		/// Does nothing by default; derived writers may override it to prepare before writing.
		/// </summary>
		internal virtual void PrepareWrite(WorkbookModel Data) 
		{
		}
	}
}
