/*
 * Holds one group of conditional-format rules: the cell ranges they apply to (kept in the
 * inherited Ranges list), a bounding rectangle over those ranges, and the ConditionalFormat
 * records that follow the group's header in the file. ReadRecord parses the header and then pulls
 * exactly formatCount following records through the reader. WriteRecords and WriteRangeRecords
 * emit one header block per range block, and each block is followed by the full rule list;
 * GetRecordSize and GetRangeSize compute the same layout. Range edits go through the base class
 * first, then shift the rules relative to the old bounds and recompute the bounds.
 */
using FlexCel.Core;
using FlexCel.XlsAdapter;
using System;
namespace XlsRecords
{
	internal class ConditionalFormatGroup : CellRecordBase
	{
		/// <summary>
		/// Read from offset 2 of the header and written back unchanged as a 16-bit value in every
		/// block.
		/// </summary>
		private int recalcFlags;
		/// <summary>
		/// Union of all ranges, written into every header block. RecalculateBounds re-derives it
		/// after reads and edits, so it must not be treated as independent data.
		/// </summary>
		private CellRangeAddress bounds;
		private ConditionalFormatCollection formats;
		internal ConditionalFormatGroup()
		{
			this.Init();
		}
		private void Init()
		{
			// The second argument matches the bytes written before each range block: a 2-byte rule
			// count, 2-byte flags and one CellRangeAddress for the bounds.
			this.Ranges = new MergedCellList(513, 4 + CellRangeAddress.Length, true, true);
			this.bounds = new CellRangeAddress();
			this.formats = new ConditionalFormatCollection();
		}
		protected override CellRecordBase Duplicate(ObjectLinkInfo linkInfo)
		{
			// Bounds and rules are copied rather than shared, so editing the duplicate leaves this
			// group unchanged.
			ConditionalFormatGroup result = (ConditionalFormatGroup)base.Duplicate(linkInfo);
			result.recalcFlags = this.recalcFlags;
			result.bounds = (CellRangeAddress)this.bounds.Clone();
			result.formats = new ConditionalFormatCollection();
			result.formats.CopyFrom(this.formats, linkInfo);
			return result;
		}
		private void AfterRangeChanged()
		{
		}
		internal void RecalculateBounds()
		{
			// With no ranges the previous bounds are left as they are.
			if (this.Ranges.Count <= 0)
			{
				return;
			}
			// Starts from a clone so widening the bounds never changes Ranges[0] itself. Example:
			// ranges rows 0-1/cols 0-1 and rows 4-5/cols 3-4 give bounds rows 0-5, cols 0-4.
			this.bounds = (CellRangeAddress)this.Ranges[0].Clone();
			for (int i = this.Ranges.Count - 1; i >= 0; i--)
			{
				CellRangeAddress range = this.Ranges[i];
				if (range.FirstCol < this.bounds.FirstCol)
				{
					this.bounds.FirstCol = range.FirstCol;
				}
				if (range.LastCol > this.bounds.LastCol)
				{
					this.bounds.LastCol = range.LastCol;
				}
				if (range.FirstRow < this.bounds.FirstRow)
				{
					this.bounds.FirstRow = range.FirstRow;
				}
				if (range.LastRow > this.bounds.LastRow)
				{
					this.bounds.LastRow = range.LastRow;
				}
			}
		}
		internal void Clear()
		{
			if (this.formats != null)
			{
				this.formats.Clear();
			}
			if (this.Ranges != null)
			{
				this.Ranges.Clear();
			}
		}
		internal override void ReadRecord(XlsWriterBase reader, BiffRecord2 record)
		{
			// Clearing first means that reading the record again replaces the ranges and rules
			// instead of appending to them.
			this.Clear();
			BiffRecord2 currentRecord = record;
			int formatCount = ByteBufferHelper.ReadUInt16(record.Data, 0);
			this.recalcFlags = ByteBufferHelper.ReadUInt16(record.Data, 2);
			int position = 4;
			byte[] rangeBytes = new byte[CellRangeAddress.Length];
			// Can advance currentRecord into a continuation record; position ends just past the
			// bounds bytes.
			ByteBufferHelper.CopyRecordChain(ref currentRecord, ref position, rangeBytes);
			this.bounds.ReadFromBytes(rangeBytes, true);
			this.Ranges.ReadRecord(record, position);
			// The bounds just read from the file are replaced by the union that is actually
			// computed from the ranges.
			this.RecalculateBounds();
			for (int i = 0; i < formatCount; i++)
			{
				// Each rule must be the very next record; anything that is not a ConditionalFormat
				// throws ErrInvalidCF.
				BiffRecord nextRecord = reader.AddFormat(false);
				if (!(nextRecord is ConditionalFormat))
				{
					ErrorHandler.ThrowException(XlsErr.ErrInvalidCF, new object[0]);
				}
				this.formats.Add((ConditionalFormat)nextRecord);
			}
		}
		internal override void WriteRecords(IBinaryWriter writer, RecordWriteContext context)
		{
			// No ranges means no output, which agrees with GetRecordSize returning 0.
			if (this.Ranges.Count == 0)
			{
				return;
			}
			int blockCount = this.Ranges.GetBlockCount(this.Ranges.Count);
			for (int i = 0; i < blockCount; i++)
			{
				// Every block repeats the rule count, flags and bounds, and then writes all the
				// rules again after its range slice.
				writer.WriteKeyedPair(432, (ushort)this.Ranges.GetBlockRecordSize(i, this.Ranges.Count));
				int count = this.formats.Count;
				writer.WriteUInt16((ushort)count);
				writer.WriteUInt16((ushort)this.recalcFlags);
				writer.Write(this.bounds.ToBytes(true), CellRangeAddress.Length);
				this.Ranges.WriteBlock(writer, context, i);
				this.formats.WriteRecords(writer, context, 0);
			}
		}
		internal override void WriteRangeRecords(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range)
		{
			// Only the ranges that intersect the target range are counted and written.
			int rangeCount = this.Ranges.CountIntersecting(range);
			if (rangeCount == 0)
			{
				return;
			}
			int blockCount = this.Ranges.GetBlockCount(rangeCount);
			for (int i = 0; i < blockCount; i++)
			{
				writer.WriteKeyedPair(432, (ushort)this.Ranges.GetBlockRecordSize(i, rangeCount));
				int count = this.formats.Count;
				writer.WriteUInt16((ushort)count);
				writer.WriteUInt16((ushort)this.recalcFlags);
				writer.Write(this.bounds.ToBytes(true), CellRangeAddress.Length);
				this.Ranges.WriteBlockRange(writer, context, i, rangeCount, range);
				this.formats.WriteRecords(writer, context, 0);
			}
		}
		internal override long GetRecordSize()
		{
			if (this.Ranges.Count == 0)
			{
				return 0L;
			}
			// Range bytes plus one full copy of the rules per block, matching the loop in
			// WriteRecords.
			return this.Ranges.GetRecordSize(this.Ranges.Count) + this.formats.TotalRecordSize() * this.Ranges.GetBlockCount(this.Ranges.Count);
		}
		internal override long GetRangeSize(TXlsCellRange range)
		{
			int rangeCount = this.Ranges.CountIntersecting(range);
			if (this.Ranges.Count == 0)
			{
				return 0L;
			}
			return this.Ranges.GetRecordSize(rangeCount) + this.formats.TotalRecordSize() * this.Ranges.GetBlockCount(rangeCount);
		}
		internal override void ShiftRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			base.ShiftRange(range, rowCount, colCount, links);
			// Rules are shifted relative to the old top-left of the bounds, so this call has to
			// come before RecalculateBounds.
			this.formats.ShiftCells(range, this.bounds.FirstRow, this.bounds.FirstCol, rowCount, colCount, links);
			this.RecalculateBounds();
			this.AfterRangeChanged();
		}
		internal override void InsertAndCopyRange(TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies, TRangeCopyMode copyMode, TFlxInsertMode insertMode, ObjectLinkInfo links)
		{
			// Overlap is tested before the base call because the base may change the ranges.
			bool flag = this.bounds.FirstRow <= range.Bottom && this.bounds.LastRow >= range.Top && this.bounds.FirstCol <= range.Right && this.bounds.LastCol >= range.Left;
			base.InsertAndCopyRange(range, destRow, destCol, rowCopies, colCopies, copyMode, insertMode, links);
			if (flag && copyMode != TRangeCopyMode.None)
			{
				this.Ranges.AdjustForMove(range, destRow, destCol, rowCopies, colCopies, ref this.bounds.FirstRow, ref this.bounds.LastRow, ref this.bounds.FirstCol, ref this.bounds.LastCol);
			}
		}
		internal override void DeleteRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			base.DeleteRange(range, rowCount, colCount, links);
		}
		internal override void MoveRange(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
		{
			base.MoveRange(range, destRow, destCol, links);
		}
		internal override void ShiftDelete(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
		{
			base.ShiftDelete(range, destRow, destCol, links);
			// As in ShiftRange, the rules are translated from the old bounds origin before the
			// bounds are recomputed.
			this.formats.TranslateCells(range, this.bounds.FirstRow, this.bounds.FirstCol, destRow, destCol, links);
			this.RecalculateBounds();
			this.AfterRangeChanged();
		}
		internal override void Accept(ChangeNotice notice)
		{
			this.formats.UpdateAllReferences(notice);
		}
		internal void AddRulesToRows(ChartFormatting rows)
		{
			// Rows beyond rows.get_Count() are skipped. A new span is inserted before the first
			// existing span that starts in a later column, so spans stay sorted and ties go after
			// existing spans. Example: existing spans start at columns 2 and 8; a new one at 5
			// gives [2, 5, 8].
			for (int i = this.Ranges.Count - 1; i >= 0; i--)
			{
				CellRangeAddress range = this.Ranges[i];
				for (int lastRow = System.Math.Min(range.LastRow, rows.get_Count()), row = range.FirstRow; row <= lastRow; row++)
				{
					RuleSpan[] existing = rows.GetRowRules(row);
					if (existing == null)
					{
						RuleSpan[] single = new RuleSpan[1];
						single[0] = new RuleSpan(range.FirstCol, range.LastCol, this);
						rows.SetRowRules(row, single);
					}
					else
					{
						int existingCount = existing.Length;
						RuleSpan[] merged = new RuleSpan[existingCount + 1];
						int inserted = 0;
						for (int k = 0; k < existingCount; k++)
						{
							RuleSpan span = existing[k];
							if (inserted == 0 && range.FirstCol < span.FirstColumn)
							{
								merged[k] = new RuleSpan(range.FirstCol, range.LastCol, this);
								inserted++;
							}
							merged[k + inserted] = span;
						}
						if (inserted == 0)
						{
							merged[existingCount] = new RuleSpan(range.FirstCol, range.LastCol, this);
						}
						rows.SetRowRules(row, merged);
					}
				}
			}
		}
		internal void ConditionallyModifyFormat(TFlxFormat fmt, ExcelFile xls, int dxfN, int row, int col)
		{
			this.formats.ConditionallyModifyFormat(fmt, xls, dxfN, row, col);
		}
	}
}
