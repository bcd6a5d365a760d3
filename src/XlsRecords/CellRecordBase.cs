using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Cell ranges a sheet keeps in records of their own (merged cells, conditional formats). The ranges move
	/// with the cells when cells are inserted, deleted or moved.
	/// </summary>
	internal abstract class CellRecordBase
	{
		protected MergedCellList ranges;

		protected MergedCellList Ranges { get { return ranges; } set { ranges = value; } }

		protected virtual CellRecordBase Duplicate(ObjectLinkInfo linkInfo)
		{
			// MemberwiseClone would share the range list. The copy gets its own list with the same
			// settings and ranges, so shifting one does not move the other.
			CellRecordBase result = (CellRecordBase)MemberwiseClone();
			result.ranges = new MergedCellList(ranges.BlockSize, ranges.IndexSize, ranges.MergeOverlaps, ranges.IsBiff8);
			result.ranges.Append(ranges);
			return result;
		}

		internal abstract void ReadRecord(XlsWriterBase reader, BiffRecord2 record);
		internal abstract void WriteRecords(IBinaryWriter writer, RecordWriteContext context);
		internal abstract void WriteRangeRecords(IBinaryWriter writer, RecordWriteContext context, TXlsCellRange range);
		internal abstract long GetRecordSize();
		internal abstract long GetRangeSize(TXlsCellRange range);

		internal virtual void InsertAndCopyRange(TXlsCellRange range, int destRow, int destCol, int rowCopies, int colCopies, TRangeCopyMode copyMode, TFlxInsertMode insertMode, ObjectLinkInfo links)
		{
			// The copy counts are passed as the shift counts. copyMode and insertMode do not
			// change how the ranges move here.
			ShiftRange(range.Offset(destRow, destCol), rowCopies, colCopies, links);
		}

		internal virtual void DeleteRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			// Negative counts make ShiftRange pull the ranges back over the deleted cells.
			ShiftRange(range, -rowCount, -colCount, links);
		}

		internal virtual void MoveRange(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
		{
			ShiftDelete(range, destRow, destCol, links);
		}

		/// <summary>Moves the ranges after the inserted (rowCount, colCount &gt; 0) or deleted (&lt; 0) cells.</summary>
		internal virtual void ShiftRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo links)
		{
			ranges.AdjustForShift(range, rowCount, colCount, links);
		}

		/// <summary>Moves the ranges inside range to (destRow, destCol); the ones they cover there go.</summary>
		internal virtual void ShiftDelete(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo links)
		{
			ranges.InsertCells(range, destRow, destCol, links);
		}

		internal virtual void Accept(ChangeNotice notice)
		{
		}
	}
}
