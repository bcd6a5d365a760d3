using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// A sheet of the workbook: the records of its stream hand themselves to it (Accept), drawings measure
	/// their anchors against its rows and columns, and the workbook's sheet list inserts, moves and writes it.
	/// </summary>
	internal class ChartBuildContext
	{
		internal WorkbookModel Workbook;
		internal CellStore Cells;
		internal ColumnFormatCollection Columns;
		internal SheetBlock Window;
		internal Worksheet Globals;
		internal CommentShapesByRow Comments;
		internal DimensionsRecord Dimensions;
		internal MergeCellsRecord MergedCells;
		internal SheetFormatRecord SheetFormat;
		internal int DefaultRowHeight;
		internal AxisRecordGroup SheetProtection;
		internal RecordContainerBase FeatHeaders;
		internal DrawingRecordParts HeaderFooterPictures;
		internal ChartContextState Chart;

		internal ChartBuildContext(WorkbookModel workbook, ISheetAccess sheet, int sheetIndex)
		{
			Workbook = workbook;
			Cells = new CellStore();
			Cells.SheetIndex = sheetIndex;
			Cells.Sheet = sheet;
			Columns = new ColumnFormatCollection(workbook, false);
			Window = new SheetBlock();
			Globals = new Worksheet(null);
			Comments = new CommentShapesByRow();
			MergedCells = new MergeCellsRecord();
			// A row with no RowRecord reports this height from GetRowHeight. SetDefaultRowHeight
			// and Assign replace it.
			DefaultRowHeight = 255;
			SheetProtection = new AxisRecordGroup();
			FeatHeaders = new RecordContainerBase();
			HeaderFooterPictures = new DrawingRecordParts(TokenKind.HFPicture, 14);
		}

		#region Parts under the names the records use
		/// <summary>
		/// Records that reach the sheet through a Sheet member land on this same object.
		/// </summary>
		internal ChartBuildContext Sheet { get { return this; } }
		internal SheetBlock CurrentSheet { get { return Window; } }
		internal SheetWindowRecord SheetOptions { get { return Window.SheetOptions; } }
		internal ColumnFormatCollection ColumnFormats { get { return Columns; } }
		internal CellStore CellData { get { return Cells; } }
		internal CellStore.RowList Rows { get { return Cells.Rows(); } }
		internal CellStore SheetCells { get { return Cells; } }
		internal WorkbookModel OwnerWorkbook { get { return Workbook; } }

		internal int DefaultColumnWidth
		{
			get { return Columns.StandardWidth; }
			set { Columns.StandardWidth = value; }
		}

		internal virtual TSheetType get_SheetType()
		{
			return TSheetType.Worksheet;
		}
		#endregion

		#region Sizes
		internal int GetDefaultRowHeight()
		{
			return DefaultRowHeight;
		}

		internal void SetDefaultRowHeight(int value)
		{
			DefaultRowHeight = value;
		}

		/// <summary>Height of a row (0-based) in twips; a hidden row has none when hiddenIsZero.</summary>
		internal int GetRowHeight(int row, bool hiddenIsZero)
		{
			// A row without a record reports the default height, even when hiddenIsZero is set.
			if (!Cells.Rows().HasRow(row)) return GetDefaultRowHeight();
			RowRecord r = Cells.Rows()[row];
			// With hiddenIsZero, any row whose HasAutoHeight() is false counts as zero height,
			// whatever height it stores.
			if (hiddenIsZero && !r.HasAutoHeight()) return 0;
			return r.get_Height();
		}

		/// <summary>Width of a column (0-based) in 1/256 of a character; a hidden column has none when hiddenIsZero.</summary>
		internal int GetColWidth(int col, bool hiddenIsZero)
		{
			ColumnFormat c = Columns[col];
			// A column without its own format reports the default width, hidden or not.
			if (c == null) return Columns.get_DefaultWidth();
			// Bit 1 of Options marks the column as hidden here.
			if (hiddenIsZero && (c.Options & 1) != 0) return 0;
			return c.get_Width();
		}
		#endregion

		#region The sheet in the workbook's sheet list
		internal void InsertAndCopyRange(TXlsCellRange range, int destRow, int destCol, int rowCount, int colCount, TRangeCopyMode copyMode, TFlxInsertMode insertMode, ObjectLinkInfo link)
		{
			// Cells and comments get the same arguments in the same order, so both stay on the
			// same rows and columns.
			Cells.InsertAndCopyRange(range, insertMode, destRow, destCol, rowCount, colCount, copyMode, link);
			Comments.InsertAndCopyRange(range, insertMode, destRow, destCol, rowCount, colCount, copyMode, link);
		}

		/// <summary>Another sheet had rows or columns inserted: only the references here move.</summary>
		internal void InsertAndCopyRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo link)
		{
			Cells.AdjustReferences(range, rowCount, colCount, link);
			Comments.AdjustReferences(range, rowCount, colCount, link);
		}

		internal void DeleteRange(TXlsCellRange range, int rowCount, int colCount, ObjectLinkInfo link)
		{
			Cells.DeleteRange(range, rowCount, colCount, link);
			Comments.DeleteRange(range, rowCount, colCount, link);
		}

		internal void MoveRange(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo link)
		{
			Cells.MoveRange(range, destRow, destCol, link);
			Comments.MoveRange(range, destRow, destCol, link);
		}

		/// <summary>A range moved in another sheet: only the references here follow it.</summary>
		internal void MoveRangeReferences(TXlsCellRange range, int destRow, int destCol, ObjectLinkInfo link)
		{
			Cells.OnRangeMoved(range, destRow, destCol, link);
			Comments.OnRangeMoved(range, destRow, destCol, link);
		}

		internal void WriteData(IBinaryWriter writer, RecordWriteContext context)
		{
			// The sheet's records go out in this order: column formats, dimensions, every row
			// record, cells, comments, window, then header and footer pictures.
			Columns.WriteColumnsInRange(writer, context, null);
			if (Dimensions != null) Dimensions.WriteTo(writer, context, 0);
			CellStore.RowList rows = Cells.Rows();
			for (int r = 0; r < rows.Count; r++)
			{
				// Missing rows are skipped. The loop index is passed to the record as its row
				// number.
				if (rows.HasRow(r)) rows[r].WriteTo(writer, context, r);
			}
			Cells.WriteRange(writer, context, null);
			Comments.WriteRange(writer, context, null);
			// WriteSheet reads SheetOptions without a null check, so it is created first with this
			// sheet's type.
			Window.EnsureSheetOptions(get_SheetType());
			Window.WriteSheet(writer, context, false);
			HeaderFooterPictures.WriteRecords(writer, context);
		}

		/// <summary>Writes the sheet to a pxl stream.</summary>
		internal void Paint(BiffWriter writer, WorkbookHelper helper)
		{
			Columns.WriteColumnFormats(writer, helper);
			CellStore.RowList rows = Cells.Rows();
			// The loop runs to the larger of the cell count and the row count. That way a row
			// record past the last cell row, and cells past the last row record, are both written.
			// Each row's record comes before its cells.
			for (int r = 0; r < Cells.Count || r < rows.Count; r++)
			{
				if (rows.HasRow(r)) rows[r].WriteBiff(writer, r, helper);
				if (r >= Cells.Count) continue;
				CellRow<CellRecord> cells = Cells[r];
				for (int c = 0; c < cells.Count; c++) cells[c].WriteBiff(writer, r, helper);
			}
			Window.EnsureSheetOptions(get_SheetType());
			Window.WriteSheetCore(writer, helper);
		}

		/// <summary>
		/// Copies layout only: column formats, the window's options and pane, the default row
		/// height and the SheetFormat reference. Cells and comments stay as they are.
		/// </summary>
		internal void Assign(ChartBuildContext source)
		{
			Columns.CopyFrom(source.Columns);
			Window.CopyFrom(source.Window);
			DefaultRowHeight = source.DefaultRowHeight;
			SheetFormat = source.SheetFormat;
		}

		/// <summary>Sheets or names changed elsewhere in the workbook: the formulas here follow.</summary>
		internal void Clear_SheetObjPtr(ChangeNotice notice)
		{
			// Only formula cells carry references to sheets or names, so other cells are left
			// alone.
			for (int r = 0; r < Cells.Count; r++)
			{
				CellRow<CellRecord> row = Cells[r];
				for (int c = 0; c < row.Count; c++)
				{
					FormulaRecord formula = row[c] as FormulaRecord;
					if (formula != null) formula.UpdateTokenRefs(notice);
				}
			}
		}

		/// <summary>
		/// Empties cells, comments and column formats. The window and the other parts stay.
		/// </summary>
		internal void Disposed()
		{
			Cells.Clear();
			Comments.Clear();
			Columns.Clear();
		}
		#endregion
	}

	/// <summary>
	/// A chart sheet, or the chart a sheet's stream is loading: it keeps the chart's records, title, legend and labels.
	/// </summary>
	internal class ChartContextState : ChartBuildContext
	{
		internal ChartTitleRecord Title;
		internal ChartLegendRecord Legend;
		internal ChartLabelRecord Label;
		internal RecordContainerBase TextRecords;
		internal ChartGroup Extension;

		internal ChartContextState(WorkbookModel workbook, ISheetAccess sheet, int sheetIndex) : base(workbook, sheet, sheetIndex)
		{
			TextRecords = new RecordContainerBase();
			Extension = new ChartGroup(workbook);
			// A chart context is its own Chart, so code holding any ChartBuildContext reaches the
			// chart through the same field.
			Chart = this;
		}

		internal override TSheetType get_SheetType()
		{
			return TSheetType.Chart;
		}

		/// <summary>Writes the chart's substream: its BOF, the records read into Extension, the window of a chart sheet, its EOF.</summary>
		internal void WriteChart(IBinaryWriter writer, RecordWriteContext context, bool chartSheet)
		{
			// The substream opens with a BOF of chart type and closes with an EOF. Only a chart
			// sheet has its own window records in between.
			BofRecord.CreateBiff8((int)TSheetType.Chart).WriteTo(writer, context, 0);
			Extension.WriteChildren(writer, context);
			if (chartSheet)
			{
				Window.EnsureSheetOptions(TSheetType.Chart);
				Window.WriteSheet(writer, context, false);
			}
			new EofRecord().WriteTo(writer, context, 0);
		}
	}
}
