using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// The cells of a sheet as the xlsx writer, the charts and the conditional formats see them: the workbook
	/// they belong to, and the rows that keep the conditional format rules of their columns.
	/// </summary>
	internal class ChartFormatting : ISheetAccess
	{
		private ExcelFile workbook;
		private ChartBuildContext sheet;
		private CellStore cells;

		internal ChartFormatting(ExcelFile aWorkbook, ChartBuildContext aSheet)
		{
			workbook = aWorkbook;
			sheet = aSheet;
			cells = aSheet.Cells;
		}

		public ExcelFile Workbook
		{
			get { return workbook; }
		}

		public WorkbookModel GetGlobals()
		{
			return sheet.Workbook;
		}

		#region Rows
		internal int get_Count()
		{
			return cells.Rows().Count;
		}

		internal bool HasRow(int row)
		{
			return cells.Rows().HasRow(row);
		}

		/// <summary>The row record and the cells of a row, for the xlsx writer.</summary>
		internal RowCells this[int row]
		{
			get { return new RowCells(cells.Rows()[row], row < cells.Count ? cells[row] : null); }
		}

		internal RuleSpan[] GetRowRules(int row)
		{
			if (!cells.Rows().HasRow(row)) return null;
			return cells.Rows()[row].RowRules;
		}

		/// <summary>Keeps the rules with the row; a row with no record gets one of the default height.</summary>
		internal void SetRowRules(int row, RuleSpan[] rules)
		{
			if (!cells.Rows().HasRow(row)) cells.Rows().AddRow(row, new RowRecord(sheet.GetDefaultRowHeight()));
			cells.Rows()[row].RowRules = rules;
		}
		#endregion

		#region Fonts of copied records
		/// <summary>
		/// A record copied to another workbook keeps a font index at pos: the font is added to the destination
		/// workbook and the copy points at it there.
		/// </summary>
		internal static void CopyFonts(int pos, WorkbookModel source, WorkbookModel dest, byte[] data, byte[] result)
		{
			if (source == null || dest == null || source == dest) return;
			int idx = ByteBufferHelper.ReadUInt16(data, pos);
			if (idx == 4) idx = 0;
			if (idx > 4) idx--;
			if (idx < 0 || idx >= source.GetFonts().Count) idx = 0;

			FontEntry font = (FontEntry)BiffRecord.Clone(source.GetFonts()[idx], null);
			font.isIndexed = false;
			ByteBufferHelper.WriteUInt16(result, pos, dest.GetFonts().AddAndGetIndex(font));
		}

		internal static void AdjustRange(int pos, WorkbookModel source, WorkbookModel dest, byte[] data, byte[] result)
		{
			CopyFonts(pos, source, dest, data, result);
		}
		#endregion
	}
}
