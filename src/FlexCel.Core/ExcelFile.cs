using System;
using System.IO;

namespace FlexCel.Core
{
	/// <summary>
	/// A workbook: its sheets, cells and formats. XlsFile implements it over the xls/xlsx files.
	/// Rows and columns are 1 based, sheets too.
	/// </summary>
	public abstract partial class ExcelFile : IFlexCelPalette, IFlexCelFontList
	{
		/// <summary>The Excel version the records of an xls file are read and written for.</summary>
		public TXlsBiffVersion XlsBiffVersion { get; set; } = TXlsBiffVersion.Excel2007;

		/// <summary>Color of the palette entry index (1 to 56).</summary>
		public abstract System.Drawing.Color GetColorPalette(int index);

		#region Sheets
		public abstract int ActiveSheet { get; set; }
		public abstract int SheetCount { get; }
		public abstract string SheetName { get; set; }
		/// <summary>Whether the active sheet shows, as the file has it.</summary>
		public abstract TXlsSheetVisible SheetVisible { get; }

		public string ActiveSheetByName
		{
			get { return SheetName; }
			set { ActiveSheet = GetSheetIndex(value); }
		}

		public abstract string GetSheetName(int sheetIndex);

		public int GetSheetIndex(string sheetName)
		{
			return GetSheetIndex(sheetName, true);
		}

		/// <summary>
		/// Index of the sheet, -1 when it doesn't exist and throwIfNotFound is false.
		/// </summary>
		public abstract int GetSheetIndex(string sheetName, bool throwIfNotFound);
		#endregion

		#region Files
		public abstract void NewFile(int aSheetCount);
		public abstract void Open(string fileName);
		public abstract void Open(Stream aStream);
		public abstract void Save(string fileName);
		public abstract void Save(Stream aStream, TFileFormats fileFormat);
		public abstract string ActiveFileName { get; set; }
		public abstract bool OptionsDates1904 { get; set; }
		/// <summary>How formulas are written and read: A1 or R1C1.</summary>
		public TReferenceStyle FormulaReferenceStyle { get; set; }
		/// <summary>When true, cells read from a file go to the OnVirtualCell events instead of the workbook.</summary>
		public bool VirtualMode { get; set; }
		/// <summary>The cached value of a document property read from the file, null when it isn't there.</summary>
		public abstract object GetStandardProperty(TPropertyId PropertyId);
		/// <summary>True when the file is saved under a name whose format holds no macros (xlsx, xltx): its VBA project is left out.</summary>
		internal bool IsMacroFreeFormat()
		{
			string ext = Path.GetExtension(ActiveFileName ?? string.Empty);
			return string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".xltx", StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>When true, damaged parts of a file are skipped (and reported to FlexCelTrace) instead of stopping the read.</summary>
		public bool RecoveryMode { get; set; }
		/// <summary>Which problems are errors.</summary>
		public TExcelFileErrorActions ErrorActions { get; set; } = TExcelFileErrorActions.All;
		private TProtection protection;

		/// <summary>The passwords of the workbook: OpenPassword (or the OnPasswordEvent) opens encrypted files.</summary>
		public TProtection Protection
		{
			get
			{
				if (protection == null) protection = new TProtection(this);
				return protection;
			}
		}

		/// <summary>The format of cells with no format.</summary>
		public int DefaultFormatId { get { return 0; } }
		#endregion

		#region Printing
		public abstract bool PrintLandscape { get; set; }
		public abstract bool PrintToFit { get; set; }
		public abstract int PrintNumberOfHorizontalPages { get; set; }
		public abstract int PrintNumberOfVerticalPages { get; set; }
		#endregion

		#region Cells
		public int RowCount { get { return GetRowCount(ActiveSheet); } }
		public int ColCount { get { return GetColCount(ActiveSheet, true); } }
		public abstract int GetRowCount(int sheet);
		public abstract int GetColCount(int sheet, bool includeFormats);
		public abstract int ColCountInRow(int row);

		/// <summary>Column (1 based) of the cell at position index (1 based) in the row.</summary>
		public int ColFromIndex(int row, int index) { return ColFromIndex(ActiveSheet, row, index); }
		public abstract int ColFromIndex(int sheet, int row, int index);

		/// <summary>Position (1 based) in the row of the first cell at col or after it.</summary>
		public int ColToIndex(int row, int col) { return ColToIndex(ActiveSheet, row, col); }
		public abstract int ColToIndex(int sheet, int row, int col);

		public object GetCellValue(int row, int col)
		{
			int XF = -1;
			return GetCellValue(ActiveSheet, row, col, ref XF);
		}

		public object GetCellValue(int sheet, int row, int col, ref int XF)
		{
			return GetCellValueAndXF(sheet, row, col, ref XF);
		}

		protected abstract object GetCellValueAndXF(int sheet, int row, int col, ref int XF);

		public void SetCellValue(int row, int col, object value)
		{
			SetCellValue(ActiveSheet, row, col, value, -1);
		}

		public void SetCellValue(int row, int col, object value, int XF)
		{
			SetCellValue(ActiveSheet, row, col, value, XF);
		}

		/// <summary>Sets the value of a cell. XF -1 keeps the format the cell has.</summary>
		public abstract void SetCellValue(int sheet, int row, int col, object value, int XF);

		public abstract int GetCellFormat(int row, int col);
		public abstract void SetCellFormat(int row, int col, int XF);
		public abstract void SetCellFormat(int row1, int col1, int row2, int col2, int XF);
		#endregion

		#region Merged cells, sizes
		public abstract void MergeCells(int firstRow, int firstCol, int lastRow, int lastCol);
		/// <summary>The merged range the cell is in, or the cell itself.</summary>
		public abstract TXlsCellRange CellMergedBounds(int row, int col);

		public int GetColWidth(int col) { return GetColWidth(col, false); }
		public abstract int GetColWidth(int col, bool hiddenIsZero);
		public abstract void SetColWidth(int col, int width);
		public int GetRowHeight(int row) { return GetRowHeight(row, false); }
		public abstract int GetRowHeight(int row, bool hiddenIsZero);
		public abstract void SetRowHeight(int row, int height);
		public abstract bool GetRowHidden(int row);
		public abstract bool GetColHidden(int col);
		public abstract int GetDefaultRowHeight();

		public void AutofitCol(int col) { AutofitCol(col, col, false, 1f); }
		public void AutofitCol(int col, bool ignoreStrings, float adjustment) { AutofitCol(col, col, ignoreStrings, adjustment); }
		/// <summary>Sets the width of the columns to fit their text. adjustment multiplies the width found.</summary>
		public abstract void AutofitCol(int col1, int col2, bool ignoreStrings, float adjustment);
		/// <summary>Sets the height of the row to fit its text. adjustment multiplies the height found.</summary>
		public abstract void AutofitRow(int row, bool autofitNotAutofittingRows, float adjustment);
		#endregion

		#region Ranges
		public void InsertAndCopyRange(TXlsCellRange sourceRange, int destRow, int destCol, int destCount, TFlxInsertMode insertMode)
		{
			InsertAndCopyRange(sourceRange, destRow, destCol, destCount, insertMode, TRangeCopyMode.All);
		}

		/// <summary>Inserts destCount copies of sourceRange at destRow, destCol; copyMode None only inserts empty cells.</summary>
		public abstract void InsertAndCopyRange(TXlsCellRange sourceRange, int destRow, int destCol, int destCount, TFlxInsertMode insertMode, TRangeCopyMode copyMode);
		public abstract void DeleteRange(TXlsCellRange cellRange, TFlxInsertMode insertMode);
		public abstract void MoveRange(TXlsCellRange cellRange, int newRow, int newCol, TFlxInsertMode insertMode);
		public abstract void ClearSheet();
		public abstract void InsertAndCopySheets(int copyFrom, int insertBefore, int sheetCount);
		#endregion
	}
}
