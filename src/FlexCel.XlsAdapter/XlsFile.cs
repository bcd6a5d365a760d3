/*
 * Keeps a whole workbook in memory as a list of sheets. Each sheet holds a sorted map of rows to
 * sorted maps of columns to cells, each cell with a value and a format index, plus its merged
 * ranges, sizes and objects. Open picks the xlsx, xls or encrypted path from the stream's first
 * bytes, and Save picks the writer from the file format. Most public members work on the active
 * sheet, chosen through ActiveSheet (1 based), or on a sheet number checked by Sheet. Inserting,
 * deleting and moving ranges first rewrites the formulas of every sheet, the names and the merged
 * ranges, and only then shifts the stored cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using FlexCel.Core;
using XlsRecords;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// A workbook in memory, read from and saved to xls/xlsx files.
	/// </summary>
	public partial class XlsFile : ExcelFile
	{
		/// <summary>
		/// One stored cell: Value is null for a cell that only carries a format, and XF is the
		/// index of its cell format, 0 for a cell made by Cell.
		/// </summary>
		private class TCell
		{
			internal object Value;
			internal int XF;
		}

		/// <summary>
		/// Everything of one sheet; cells, merged ranges and sizes use 1 based rows and columns.
		/// </summary>
		private class TSheet
		{
			internal string Name;
			internal TXlsSheetVisible Visible;
			/// <summary>
			/// Maps row number to column number to cell. Both levels are sorted so enumeration runs
			/// in ascending order, which GetRowCount, ColFromIndex and ColToIndex count on. A row
			/// can stay behind with no cells after deletions.
			/// </summary>
			internal SortedDictionary<int, SortedDictionary<int, TCell>> Rows = new SortedDictionary<int, SortedDictionary<int, TCell>>();
			internal List<TXlsCellRange> MergedCells = new List<TXlsCellRange>();
			/// <summary>
			/// Only columns (and, below, rows) with a set size are kept; the others read as
			/// DefaultColWidth or DefaultRowHeight.
			/// </summary>
			internal Dictionary<int, int> ColWidths = new Dictionary<int, int>();
			internal Dictionary<int, int> RowHeights = new Dictionary<int, int>();
			internal List<TShapeProperties> Objects = new List<TShapeProperties>();
			internal SortedDictionary<int, SortedDictionary<int, TRichString>> Comments = new SortedDictionary<int, SortedDictionary<int, TRichString>>();
			/// <summary>A chart sheet of an .xls: its records as read, written back as they are.</summary>
			internal ChartContextState Chart;
			/// <summary>The chart shapes of an .xls drawing, each with its OBJ and its chart substream in the client data.</summary>
			internal List<ShapeContainer> XlsCharts = new List<ShapeContainer>();
			/// <summary>The hyperlinks of an .xls sheet: its HLINK records as read.</summary>
			internal List<HyperLinkReader> HyperLinks = new List<HyperLinkReader>();
			/// <summary>The rows of an .xls sheet that has conditional formats: each row keeps the rules of its columns.</summary>
			internal ChartFormatting ConditionalFormats;
		}

		/// <summary>
		/// Returned by GetColWidth and GetRowHeight for columns and rows that have no stored size.
		/// </summary>
		internal const int DefaultColWidth = 2340;
		internal const int DefaultRowHeight = 255;

		/// <summary>
		/// Sheet n of the public API is FSheets[n - 1].
		/// </summary>
		private List<TSheet> FSheets = new List<TSheet>();
		/// <summary>
		/// 1 based index of the active sheet; Active throws while it is outside 1..SheetCount.
		/// </summary>
		private int FActiveSheet;
		private string FActiveFileName;
		private bool FDates1904;
		private Dictionary<TPropertyId, object> FProperties = new Dictionary<TPropertyId, object>();

		public XlsFile()
		{
		}

		private WorkbookModel FWorkbookModel;

		/// <summary>In virtual mode a sheet (1 based) is read only when the VirtualCellRead handlers name it next and have not asked to stop.</summary>
		private bool SkipVirtualSheet(VirtualCellReader virtualReader, int sheet)
		{
			// Without a virtual reader every sheet is read.
			if (virtualReader == null) return false;
			// The flag is cleared before each sheet is tested.
			virtualReader.SheetChanged = false;
			// The name comparison is exact and case sensitive, unlike GetSheetIndex.
			return virtualReader.StopRequested || virtualReader.NextSheet != FSheets[sheet - 1].Name;
		}

		/// <summary>Hands the last cell of a sheet read to the end to VirtualCellRead, with the sheet after it as the next one.</summary>
		private static void EndVirtualSheet(VirtualCellReader virtualReader, int sheet)
		{
			// The sheet is handed over only when the reader has not marked it to be skipped.
			if (virtualReader != null && !virtualReader.get_ShouldSkipSheet()) virtualReader.ReadSheet(sheet);
		}

		/// <summary>The BIFF8 globals of the file (fonts, formats, styles, names), made with their defaults when first asked for.</summary>
		internal WorkbookModel InternalWorkbook()
		{
			// Made lazily, so the defaults are set up once on first use and later calls get the
			// same model.
			if (FWorkbookModel == null)
			{
				FWorkbookModel = new WorkbookModel(this);
				FWorkbookModel.EnsureDefaultSections();
			}
			return FWorkbookModel;
		}

		public XlsFile(bool aAllowOverwritingFiles) : this()
		{
			AllowOverwritingFiles = aAllowOverwritingFiles;
		}

		public XlsFile(string aFileName) : this()
		{
			Open(aFileName);
		}

		public bool AllowOverwritingFiles { get; set; }

		public override Color GetColorPalette(int index)
		{
			// Palette indexes are 1 based; the stored color keeps its RGB and gets a full alpha of
			// 0xFF.
			if (index < 1 || index > TExcelColor.DefaultPalette.Length) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, index);
			return Color.FromArgb(0xFF, Color.FromArgb(TExcelColor.DefaultPalette[index - 1]));
		}

		private TSheet Sheet(int sheet)
		{
			// Every sheet number of the API passes here, so an index of 0 or above SheetCount
			// throws instead of reaching the list.
			if (sheet < 1 || sheet > FSheets.Count) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, sheet);
			return FSheets[sheet - 1];
		}

		private TSheet Active { get { return Sheet(FActiveSheet); } }

		#region Sheets
		public override int ActiveSheet
		{
			get { return FActiveSheet; }
			// Sheet(value) is called only to check the index, so a bad value throws and leaves the
			// active sheet unchanged.
			set { Sheet(value); FActiveSheet = value; }
		}

		public override int SheetCount { get { return FSheets.Count; } }

		public override string SheetName
		{
			get { return Active.Name; }
			set { Active.Name = value; }
		}

		public override TXlsSheetVisible SheetVisible { get { return Active.Visible; } }

		public override string GetSheetName(int sheetIndex)
		{
			return Sheet(sheetIndex).Name;
		}

		public override int GetSheetIndex(string sheetName, bool throwIfNotFound)
		{
			for (int i = 0; i < FSheets.Count; i++)
			{
				// The first name that matches, ignoring case under the current culture, wins and
				// is returned 1 based; "sheet1" finds "Sheet1".
				if (string.Equals(FSheets[i].Name, sheetName, StringComparison.CurrentCultureIgnoreCase)) return i + 1;
			}
			if (throwIfNotFound) FlxMessages.ThrowException(FlxErr.ErrSheetNameNotFound, sheetName);
			// Reached only when throwIfNotFound is false.
			return -1;
		}
		#endregion

		#region Files
		public override void NewFile(int aSheetCount)
		{
			FSheets.Clear();
			// Sheets are named Sheet1, Sheet2 and so on; with aSheetCount 0 the file has no sheets
			// even though FActiveSheet is set to 1.
			for (int i = 1; i <= aSheetCount; i++) FSheets.Add(NewSheet(i));
			FActiveSheet = 1;
			FActiveFileName = null;
			FProperties.Clear();
			ClearFormulaNames();
			ResetFormats();
		}

		/// <summary>Cell formats, fonts and styles back to those of a new file (XlsFile.Formats.cs).</summary>
		partial void ResetFormats();

		private TSheet NewSheet(int index)
		{
			TSheet Result = new TSheet();
			Result.Name = "Sheet" + index.ToString();
			return Result;
		}

		public override void Open(string fileName)
		{
			// FileShare.ReadWrite lets the file be read while another process keeps it open for
			// writing.
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				Open(fs);
			}
			// Set only after reading succeeded, so a failing Open keeps the previous name.
			FActiveFileName = fileName;
		}

		public override void Open(Stream aStream)
		{
			long start = aStream.Position;
			// A zip package, as xlsx is, starts with "PK", and the second byte is read only when
			// the first one matched. The stream must be seekable, since the position is restored
			// after each probe.
			bool isZip = aStream.ReadByte() == 'P' && aStream.ReadByte() == 'K';
			aStream.Position = start;
			if (isZip)
			{
				OpenXlsx(aStream);
				return;
			}
			// Not a zip, so either a plain .xls compound file or an encrypted xlsx package stored
			// inside one.
			bool encrypted = EncryptionInfoReader.IsEncryptedPackage(aStream);
			aStream.Position = start;
			if (!encrypted)
			{
				OpenXls(aStream);
				return;
			}
			// The password comes from Protection; the decrypted package is copied to memory,
			// rewound and then read as xlsx.
			using (Stream decrypted = EncryptionInfoReader.OpenEncrypted(aStream, new PasswordHolder(Protection)))
			using (MemoryStream package = new MemoryStream())
			{
				decrypted.CopyTo(package);
				package.Position = 0;
				OpenXlsx(package);
			}
		}

		public override void Save(string fileName)
		{
			// With AllowOverwritingFiles false, FileMode.CreateNew throws if the file exists; with
			// true, FileMode.Create replaces it.
			using (FileStream fs = new FileStream(fileName, AllowOverwritingFiles ? FileMode.Create : FileMode.CreateNew))
			{
				// Only the extension ".xls", in any case, gives the .xls format; every other
				// extension, or none, saves as xlsx. "Book.XLS" saves as xls, "Book.xlsm" as xlsx.
				Save(fs, Path.GetExtension(fileName).ToLowerInvariant() == ".xls" ? TFileFormats.Xls : TFileFormats.Xlsx);
			}
			// Set only after the save went through.
			FActiveFileName = fileName;
		}

		public override void Save(Stream aStream, TFileFormats fileFormat)
		{
			if (fileFormat == TFileFormats.Xls) SaveXls(aStream);
			else SaveXlsx(aStream);
		}

		public override string ActiveFileName
		{
			get { return FActiveFileName; }
			set { FActiveFileName = value; }
		}

		public override bool OptionsDates1904
		{
			get { return FDates1904; }
			set { FDates1904 = value; }
		}

		public override object GetStandardProperty(TPropertyId PropertyId)
		{
			object Result;
			// Properties never set read as null.
			return FProperties.TryGetValue(PropertyId, out Result) ? Result : null;
		}

		public override bool PrintLandscape { get; set; }
		public override bool PrintToFit { get; set; }
		public override int PrintNumberOfHorizontalPages { get; set; }
		public override int PrintNumberOfVerticalPages { get; set; }
		#endregion

		#region Cells
		public override int GetRowCount(int sheet)
		{
			SortedDictionary<int, SortedDictionary<int, TCell>> rows = Sheet(sheet).Rows;
			int Result = 0;
			// Row keys come in ascending order, so the last non-empty row wins and rows left empty
			// do not count. Rows 3 (two cells) and 7 (no cells) give 3.
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in rows) if (r.Value.Count > 0) Result = r.Key;
			return Result;
		}

		public override int GetColCount(int sheet, bool includeFormats)
		{
			int Result = 0;
			foreach (SortedDictionary<int, TCell> row in Sheet(sheet).Rows.Values)
			{
				foreach (KeyValuePair<int, TCell> c in row)
				{
					// With includeFormats false, cells that only hold a format are ignored; every
					// row is scanned because column keys differ by row.
					if (c.Key > Result && (includeFormats || c.Value.Value != null)) Result = c.Key;
				}
			}
			return Result;
		}

		private SortedDictionary<int, TCell> Row(int sheet, int row)
		{
			SortedDictionary<int, TCell> Result;
			// Result stays null when the row has no entry, and callers test for that.
			Sheet(sheet).Rows.TryGetValue(row, out Result);
			return Result;
		}

		public override int ColCountInRow(int row)
		{
			SortedDictionary<int, TCell> r = Row(FActiveSheet, row);
			// Format-only cells are counted as well.
			return r == null ? 0 : r.Count;
		}

		public override int ColFromIndex(int sheet, int row, int index)
		{
			SortedDictionary<int, TCell> r = Row(sheet, row);
			// index is 1 based over the row's stored columns, and 0 means there is no such column.
			// For columns 2, 5 and 9, index 2 gives 5.
			if (r == null || index < 1 || index > r.Count) return 0;
			int i = 0;
			foreach (int col in r.Keys) if (++i == index) return col;
			return 0;
		}

		public override int ColToIndex(int sheet, int row, int col)
		{
			SortedDictionary<int, TCell> r = Row(sheet, row);
			if (r == null) return 1;
			int i = 1;
			foreach (int c in r.Keys)
			{
				// Gives the 1 based position of the first stored column at or after col. For
				// columns 2, 5 and 9, col 5 gives 2, col 6 gives 3 and col 10 gives 4, one past
				// the end; an empty row gives 1.
				if (c >= col) return i;
				i++;
			}
			return i;
		}

		protected override object GetCellValueAndXF(int sheet, int row, int col, ref int XF)
		{
			SortedDictionary<int, TCell> r = Row(sheet, row);
			TCell cell;
			if (r == null || !r.TryGetValue(col, out cell))
			{
				// -1 tells a missing cell apart from a stored one.
				XF = -1;
				return null;
			}
			XF = cell.XF;
			return cell.Value;
		}

		private TCell Cell(int sheet, int row, int col)
		{
			// The limits allow one past Max_Rows and Max_Columns.
			if (row < 1 || row > FlxConsts.Max_Rows + 1) FlxMessages.ThrowException(FlxErr.ErrInvalidRow, row);
			if (col < 1 || col > FlxConsts.Max_Columns + 1) FlxMessages.ThrowException(FlxErr.ErrInvalidColumn, col);
			// Missing rows and cells are created here, so only writers call it; readers go through
			// Row so they add no empty entries.
			SortedDictionary<int, SortedDictionary<int, TCell>> rows = Sheet(sheet).Rows;
			SortedDictionary<int, TCell> r;
			if (!rows.TryGetValue(row, out r))
			{
				r = new SortedDictionary<int, TCell>();
				rows.Add(row, r);
			}
			TCell Result;
			if (!r.TryGetValue(col, out Result))
			{
				Result = new TCell();
				r.Add(col, Result);
			}
			return Result;
		}

		public override void SetCellValue(int sheet, int row, int col, object value, int XF)
		{
			TCell cell = Cell(sheet, row, col);
			// Formulas and rich strings are kept as they are; other values are converted to a type
			// a cell can hold, with dates following the 1900 or 1904 system of the file.
			if (!(value is TFormula) && !(value is TRichString)) value = TExcelTypes.ConvertToAllowedObject(value, FDates1904);
			cell.Value = value;
			// A negative XF keeps the cell's format, which is 0 for a new cell.
			if (XF >= 0) cell.XF = XF;
		}

		public override int GetCellFormat(int row, int col)
		{
			int XF = -1;
			GetCellValueAndXF(FActiveSheet, row, col, ref XF);
			// Missing cells read as format 0.
			return XF < 0 ? 0 : XF;
		}

		public override void SetCellFormat(int row, int col, int XF)
		{
			Cell(FActiveSheet, row, col).XF = XF;
		}

		public override void SetCellFormat(int row1, int col1, int row2, int col2, int XF)
		{
			// Both ends are inclusive and every position gets a cell, even an empty one; nothing
			// happens when row1 > row2 or col1 > col2.
			for (int r = row1; r <= row2; r++)
				for (int c = col1; c <= col2; c++) SetCellFormat(r, c, XF);
		}
		#endregion

		#region Merged cells, sizes
		public override void MergeCells(int firstRow, int firstCol, int lastRow, int lastCol)
		{
			TXlsCellRange range = new TXlsCellRange(firstRow, firstCol, lastRow, lastCol);
			List<TXlsCellRange> merged = Active.MergedCells;
			// Scans backwards so removals do not skip entries.
			for (int i = merged.Count - 1; i >= 0; i--)
			{
				TXlsCellRange m = merged[i];
				// True when the two rectangles share at least one cell.
				if (m.Top <= range.Bottom && m.Bottom >= range.Top && m.Left <= range.Right && m.Right >= range.Left)
				{
					//the new range takes in the ranges it touches.
					range = new TXlsCellRange(Math.Min(range.Top, m.Top), Math.Min(range.Left, m.Left), Math.Max(range.Bottom, m.Bottom), Math.Max(range.Right, m.Right));
					merged.RemoveAt(i);
					// The loop's decrement restarts the scan from the last entry, because the
					// grown range can now touch ranges already passed. Merging B1:D1 while A1:B2
					// and D1:E2 are stored gives one range, A1:E2.
					i = merged.Count;
				}
			}
			// A one-cell range is not stored, so merging a single cell that touches nothing
			// changes nothing.
			if (!range.IsOneCell) merged.Add(range);
		}

		public override TXlsCellRange CellMergedBounds(int row, int col)
		{
			foreach (TXlsCellRange m in Active.MergedCells)
			{
				// A copy is returned so callers cannot change the stored range; outside any merge
				// the cell is its own range.
				if (m.HasRow(row) && m.HasCol(col)) return (TXlsCellRange)m.Clone();
			}
			return new TXlsCellRange(row, col, row, col);
		}

		public override int GetColWidth(int col, bool hiddenIsZero)
		{
			int w;
			// A stored width of 0 reads as 0, which GetColHidden treats as hidden.
			return Active.ColWidths.TryGetValue(col, out w) ? w : DefaultColWidth;
		}

		public override void SetColWidth(int col, int width)
		{
			Active.ColWidths[col] = width;
		}

		public override int GetRowHeight(int row, bool hiddenIsZero)
		{
			int h;
			return Active.RowHeights.TryGetValue(row, out h) ? h : DefaultRowHeight;
		}

		public override void SetRowHeight(int row, int height)
		{
			Active.RowHeights[row] = height;
		}

		public override bool GetRowHidden(int row)
		{
			// A row counts as hidden only when its stored height is 0.
			return GetRowHeight(row, false) == 0;
		}

		public override bool GetColHidden(int col)
		{
			return GetColWidth(col, false) == 0;
		}

		public override int GetDefaultRowHeight()
		{
			return DefaultRowHeight;
		}

		/// <summary>Column width units for one point of text, the scale the wrapped width and height calculators take.</summary>
		private float AutofitScale()
		{
			// ColMult scaled by 96/72, the pixels in one point at 96 dpi.
			return ExcelMetrics.ColMult(this) * 96f / 72f;
		}

		/// <summary>
		/// Measures the cells as shown (their format applied) with the font of their format, through WrappedWidthCalculator.
		/// Widths are in 1/256 of the width of "0".
		/// </summary>
		public override void AutofitCol(int col1, int col2, bool ignoreStrings, float adjustment)
		{
			using (WrappedWidthCalculator calc = new WrappedWidthCalculator(FormatsModel()))
			{
				for (int col = col1; col <= col2; col++)
				{
					int max = 0;
					foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in Active.Rows)
					{
						TCell cell;
						// Empty and format-only cells are not measured.
						if (!r.Value.TryGetValue(col, out cell) || cell.Value == null) continue;
						// Only cells holding text are skipped; a formula with a text result is
						// still measured.
						if (ignoreStrings && (cell.Value is string || cell.Value is TRichString)) continue;
						max = Math.Max(max, calc.GetWrappedWidth(r.Key, col, GetStringFromCell(r.Key, col), cell.XF, this, FlxConsts.RowMult, AutofitScale(), null));
					}
					// The width is set only when some cell was measured, so a column with nothing
					// to measure keeps its width. A measured 1000 with adjustment 1.1 sets 1100.
					if (max > 0) SetColWidth(col, (int)Math.Round(max * adjustment));
				}
			}
		}

		/// <summary>The height of the highest cell of the row, through WrappedHeightCalculator: a line of its font, or its wrapped or rotated text.</summary>
		public override void AutofitRow(int row, bool autofitNotAutofittingRows, float adjustment)
		{
			SortedDictionary<int, TCell> r = Row(FActiveSheet, row);
			// A row with no entry keeps its height.
			if (r == null) return;
			int max = 0;
			using (WrappedHeightCalculator calc = new WrappedHeightCalculator(FormatsModel()))
			{
				// Cells with no value pass null text, so a format-only cell still counts with the
				// font of its format.
				foreach (KeyValuePair<int, TCell> cell in r)
					max = Math.Max(max, calc.GetWrappedHeight(row, cell.Key, cell.Value.Value == null ? null : GetStringFromCell(row, cell.Key), cell.Value.XF, this, FlxConsts.RowMult, AutofitScale(), null));
			}
			// Set only when some cell gave a height above 0.
			if (max > 0) SetRowHeight(row, (int)Math.Round(max * adjustment));
		}
		#endregion

		#region Ranges
		private void Shift(TSheet sheet, Func<int, int, bool> inside, int rowShift, int colShift)
		{
			// All matching cells are collected and removed before any is placed again. This keeps
			// a moved cell from overwriting another moved cell still waiting, and no dictionary
			// changes while it is enumerated.
			List<KeyValuePair<int, KeyValuePair<int, TCell>>> moved = new List<KeyValuePair<int, KeyValuePair<int, TCell>>>();
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
				foreach (KeyValuePair<int, TCell> c in r.Value)
					if (inside(r.Key, c.Key)) moved.Add(new KeyValuePair<int, KeyValuePair<int, TCell>>(r.Key, c));
			foreach (KeyValuePair<int, KeyValuePair<int, TCell>> m in moved) sheet.Rows[m.Key].Remove(m.Value.Key);
			foreach (KeyValuePair<int, KeyValuePair<int, TCell>> m in moved)
			{
				int nr = m.Key + rowShift, nc = m.Value.Key + colShift;
				// Cells shifted above row 1 or left of column 1 are dropped.
				if (nr < 1 || nc < 1) continue;
				// Targets outside the moved set are overwritten, and rows emptied by the removal
				// stay as empty entries.
				TCell c = Cell(FSheets.IndexOf(sheet) + 1, nr, nc);
				c.Value = m.Value.Value.Value;
				c.XF = m.Value.Value.XF;
			}
		}

		/// <summary>The formula of a cell of sheet (1 based) as the formula engine parses it.</summary>
		private Support.ParsedTokens FormulaTokens(int sheet, TFormula formula)
		{
			Support.FormulaParser parser = new Support.FormulaParser(this, sheet, true, formula.Text, true);
			if (!OptionsR1C1) parser.ResetState(); //a function not registered now is kept by its name, as EvaluateFormula reads it
			parser.Parse();
			return parser.GetResult();
		}

		/// <summary>The text ("=...") of the tokens of a formula in the cell row, col (0 based).</summary>
		private static string FormulaText(Support.ParsedTokens tokens, int row, int col, ISheetAccess access)
		{
			// The start token goes before the formula body.
			return TFormulaMessages.TokenString(TFormulaToken.fmStartFormula) + FormulaConverter.ToFormulaString(tokens, row, col, access, null, FlxConsts.Max_FormulaStringConstant, false);
		}

		/// <summary>
		/// Moves the references of the formulas of every sheet and of the names when cells of the active sheet are inserted, deleted or moved:
		/// arrange runs FormulaTools on the tokens of each with its cell (0 based; -1 for a name) and the link between the active sheet and the
		/// formula's, whose sheet lists and names are the .xls globals, as FlexCel's formula and name records do; the formulas are written back.
		/// </summary>
		private void ArrangeFormulas(Action<Support.ParsedTokens, int, int, ObjectLinkInfo> arrange)
		{
			// Every formula of every sheet is parsed before the globals are built; the keys are
			// cell objects, so each cell keeps its own tokens.
			Dictionary<TCell, Support.ParsedTokens> tokens = new Dictionary<TCell, Support.ParsedTokens>();
			for (int s = 1; s <= FSheets.Count; s++)
				foreach (SortedDictionary<int, TCell> r in FSheets[s - 1].Rows.Values)
					foreach (TCell c in r.Values) if (c.Value is TFormula) tokens.Add(c, FormulaTokens(s, (TFormula)c.Value));
			WorkbookModel globals = XlsGlobals(null, new long[FSheets.Count]);
			ChartFormatting access = new ChartFormatting(this, new ChartBuildContext(globals, null, 0));
			for (int s = 1; s <= FSheets.Count; s++)
			{
				ObjectLinkInfo link = new ObjectLinkInfo(FActiveSheet - 1, s - 1, -1, globals, globals, null, (ChartBuildContext)null, false);
				foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in FSheets[s - 1].Rows)
					foreach (KeyValuePair<int, TCell> c in r.Value)
					{
						if (!(c.Value.Value is TFormula)) continue;
						// Positions are 0 based, so the cell in row 5, column 2 is passed as 4 and
						// 1.
						arrange(tokens[c.Value], r.Key - 1, c.Key - 1, link);
						// The cached Result is kept; only the text is rewritten.
						c.Value.Value = new TFormula(FormulaText(tokens[c.Value], r.Key - 1, c.Key - 1, access), ((TFormula)c.Value.Value).Result);
					}
			}
			NamedRangeList names = globals.GetNamedRanges();
			for (int i = 0; i < names.Count; i++)
				if (names[i].get_HasFormula() && !names[i].get_IsProcedure())
				{
					arrange(names[i].Formula, -1, -1, new ObjectLinkInfo(FActiveSheet - 1, names[i].SheetIndex, -1, globals, globals, null, (ChartBuildContext)null, false));
					// The name is written back with its sheet index made 1 based and its arranged
					// formula as text.
					SetNamedRange(new TXlsNamedRange(names[i].get_Name(), names[i].SheetIndex + 1, 0, FormulaText(names[i].Formula, 0, 0, access)));
				}
		}

		/// <summary>The merged cells of the sheet go through the MergeCellsRecord of the .xls writer, whose ranges (0 based) arrange moves.</summary>
		private static void ArrangeMergedCells(TSheet sheet, Action<MergeCellsRecord> arrange)
		{
			MergeCellsRecord merged = new MergeCellsRecord();
			// Ranges go into the record 0 based and come back 1 based; B2:C3 enters as 1, 1, 2, 2.
			foreach (TXlsCellRange m in sheet.MergedCells) merged.MergeCells(m.Top - 1, m.Left - 1, m.Bottom - 1, m.Right - 1);
			arrange(merged);
			// The list is rebuilt from the record, so ranges the record dropped or joined are
			// reflected.
			sheet.MergedCells.Clear();
			for (int i = 0; i < merged.GetMergeCount(); i++)
			{
				TXlsCellRange m = merged.GetMergedRange(i);
				sheet.MergedCells.Add(new TXlsCellRange(m.Top + 1, m.Left + 1, m.Bottom + 1, m.Right + 1));
			}
		}

		public override void InsertAndCopyRange(TXlsCellRange sourceRange, int destRow, int destCol, int destCount, TFlxInsertMode insertMode, TRangeCopyMode copyMode)
		{
			TSheet sheet = Active;
			// Offset moves the range so its top left lands on the given row and column, here one
			// less than before: B3:C4 becomes rows 2..3 and columns 1..2, 0 based.
			TXlsCellRange source = sourceRange.Offset(sourceRange.Top - 1, sourceRange.Left - 1);
			// Only the direction of insertMode gets destCount copies; the other count stays 0.
			int rowCopies = insertMode == TFlxInsertMode.ShiftRangeDown ? destCount : 0, colCopies = insertMode == TFlxInsertMode.ShiftRangeRight ? destCount : 0;
			// Formulas and merged ranges are arranged before any cell moves, while positions are
			// still those before the insert.
			ArrangeFormulas((tokens, row, col, link) => FormulaTools.AdjustRangeForInsert(tokens, source.Offset(destRow - 1, destCol - 1), row, col, rowCopies, colCopies, 0, 0, link, true, null));
			ArrangeMergedCells(sheet, merged => merged.InsertAndCopyRange(source, destRow - 1, destCol - 1, rowCopies, colCopies, copyMode, insertMode, ObjectLinkInfo.EmptyLink));
			// Cells at or after destRow within the source's columns move down by all inserted
			// rows, and objects follow; other modes shift no cells.
			if (insertMode == TFlxInsertMode.ShiftRangeDown)
			{
				int rows = sourceRange.RowCount * destCount;
				Shift(sheet, (r, c) => r >= destRow && c >= sourceRange.Left && c <= sourceRange.Right, rows, 0);
				ShiftObjects(sheet, destRow, rows);
			}
			else if (insertMode == TFlxInsertMode.ShiftRangeRight)
			{
				int cols = sourceRange.ColCount * destCount;
				Shift(sheet, (r, c) => c >= destCol && r >= sourceRange.Top && r <= sourceRange.Bottom, 0, cols);
			}
			// With TRangeCopyMode.None only blank space is inserted.
			if (copyMode == TRangeCopyMode.None) return;
			if (insertMode == TFlxInsertMode.ShiftRangeDown && copyMode == TRangeCopyMode.All)
			{
				// A source at or below destRow has moved down with the insert, so its new top is
				// used. With source rows 5..6, destRow 3 and destCount 2, the source is now at
				// 9..10.
				int top = sourceRange.Top >= destRow ? sourceRange.Top + sourceRange.RowCount * destCount : sourceRange.Top;
				CopyObjects(sheet, top, top + sourceRange.RowCount - 1, destRow, destCount);
			}
			ChartFormatting access = new ChartFormatting(this, new ChartBuildContext(InternalWorkbook(), null, 0));
			for (int k = 0; k < destCount; k++)
			{
				// Copy k lands below, or right of, copy k - 1; in the example above the copies go
				// to rows 3..4 and 5..6.
				int dr = insertMode == TFlxInsertMode.ShiftRangeRight ? destRow : destRow + k * sourceRange.RowCount;
				int dc = insertMode == TFlxInsertMode.ShiftRangeRight ? destCol + k * sourceRange.ColCount : destCol;
				int srcTop = sourceRange.Top, srcLeft = sourceRange.Left;
				// Reads the source from where the shift put it.
				if (insertMode == TFlxInsertMode.ShiftRangeDown && srcTop >= destRow) srcTop += sourceRange.RowCount * destCount;
				if (insertMode == TFlxInsertMode.ShiftRangeRight && srcLeft >= destCol) srcLeft += sourceRange.ColCount * destCount;
				for (int r = 0; r < sourceRange.RowCount; r++)
					for (int c = 0; c < sourceRange.ColCount; c++)
					{
						int XF = -1;
						object v = GetCellValueAndXF(FActiveSheet, srcTop + r, srcLeft + c, ref XF);
						// Positions with no cell are skipped, so the copy leaves those destination
						// cells as they are.
						if (v == null && XF < 0) continue;
						if (copyMode == TRangeCopyMode.Formats) SetCellFormat(dr + r, dc + c, XF < 0 ? DefaultFormatId : XF);
						else if (v is TFormula)
						{
							Support.ParsedTokens tokens = FormulaTokens(FActiveSheet, (TFormula)v);
							// The range (0, 0, -1, -1) inserts nothing, so only the offset between
							// source and copy moves the relative references.
							FormulaTools.AdjustRangeForInsert(tokens, new TXlsCellRange(0, 0, -1, -1), srcTop + r - 1, srcLeft + c - 1, 0, 0, dr - srcTop, dc - srcLeft, ObjectLinkInfo.EmptyLink, true, null);
							// Written at the copy's position, keeping the cached Result and the
							// source XF.
							SetCellValue(FActiveSheet, dr + r, dc + c, new TFormula(FormulaText(tokens, dr + r - 1, dc + c - 1, access), ((TFormula)v).Result), XF);
						}
						else SetCellValue(FActiveSheet, dr + r, dc + c, v, XF);
					}
			}
		}

		public override void DeleteRange(TXlsCellRange cellRange, TFlxInsertMode insertMode)
		{
			TSheet sheet = Active;
			// 0 based range for the formula tools, as in InsertAndCopyRange.
			TXlsCellRange deleted = cellRange.Offset(cellRange.Top - 1, cellRange.Left - 1);
			// ShiftRangeDown closes the gap from below and ShiftRangeRight from the right; one of
			// the counts is 1, the other 0.
			int rowCount = insertMode == TFlxInsertMode.ShiftRangeDown ? 1 : 0, colCount = insertMode == TFlxInsertMode.ShiftRangeRight ? 1 : 0;
			ArrangeFormulas((tokens, row, col, link) => FormulaTools.AdjustRangeForInsert(tokens, deleted, row, col, -rowCount, -colCount, 0, 0, link, true, null));
			ArrangeMergedCells(sheet, merged => merged.DeleteRange(deleted, rowCount, colCount, ObjectLinkInfo.EmptyLink));
			// Cells inside the range are collected per row and removed afterwards, since a
			// SortedDictionary cannot change while enumerated; emptied rows stay.
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
			{
				if (!cellRange.HasRow(r.Key)) continue;
				List<int> cols = new List<int>();
				foreach (int c in r.Value.Keys) if (cellRange.HasCol(c)) cols.Add(c);
				foreach (int c in cols) r.Value.Remove(c);
			}
			if (insertMode == TFlxInsertMode.ShiftRangeDown)
			{
				// Cells below the range in its columns move up by its row count, with the objects;
				// deleting B2:C3 moves B5 to B3.
				Shift(sheet, (r, c) => r > cellRange.Bottom && cellRange.HasCol(c), -cellRange.RowCount, 0);
				ShiftObjects(sheet, cellRange.Top, -cellRange.RowCount);
			}
			else if (insertMode == TFlxInsertMode.ShiftRangeRight)
				Shift(sheet, (r, c) => c > cellRange.Right && cellRange.HasRow(r), 0, -cellRange.ColCount);
		}

		public override void MoveRange(TXlsCellRange cellRange, int newRow, int newCol, TFlxInsertMode insertMode)
		{
			TSheet sheet = Active;
			// The range at its new place, 1 based, used only to clear the destination.
			TXlsCellRange dest = cellRange.Offset(newRow, newCol);
			TXlsCellRange moved = cellRange.Offset(cellRange.Top - 1, cellRange.Left - 1);
			// Formulas are rewritten before the cells move.
			ArrangeFormulas((tokens, row, col, link) => FormulaTools.AdjustRangeForDelete(tokens, moved, row, col, newRow - 1, newCol - 1, link, null));
			ArrangeMergedCells(sheet, merged => merged.MoveRange(moved, newRow - 1, newCol - 1, ObjectLinkInfo.EmptyLink));
			foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in sheet.Rows)
			{
				if (!dest.HasRow(r.Key)) continue;
				List<int> cols = new List<int>();
				// Destination cells outside the source are removed; cells in the overlap stay,
				// because Shift moves them next.
				foreach (int c in r.Value.Keys) if (dest.HasCol(c) && !(cellRange.HasRow(r.Key) && cellRange.HasCol(c))) cols.Add(c);
				foreach (int c in cols) r.Value.Remove(c);
			}
			// Every source cell moves by the distance to newRow, newCol, so the source area is
			// left empty wherever it does not overlap the destination.
			Shift(sheet, (r, c) => cellRange.HasRow(r) && cellRange.HasCol(c), newRow - cellRange.Top, newCol - cellRange.Left);
		}

		/// <summary>Sorts the rows (or columns) of range by the values of the keys columns (rows), all of the range's first 8 when keys is null.</summary>
		public void Sort(TXlsCellRange range, bool byRows, int[] keys, TSortOrder[] sortOrder, System.Collections.IComparer comparer)
		{
			RangeSorter.Sort(this, range, byRows, keys, sortOrder, comparer);
		}

		public override void ClearSheet()
		{
			TSheet sheet = Active;
			// The sheet's name, visibility and chart records are kept.
			sheet.Rows.Clear();
			sheet.MergedCells.Clear();
			sheet.ColWidths.Clear();
			sheet.RowHeights.Clear();
			sheet.Objects.Clear();
			sheet.Comments.Clear();
			sheet.HyperLinks.Clear();
			sheet.XlsCharts.Clear();
			sheet.ConditionalFormats = null;
		}

		/// <summary>
		/// Inserts sheetCount sheets before insertBefore, copies of copyFrom, or empty when copyFrom is 0.
		/// </summary>
		public override void InsertAndCopySheets(int copyFrom, int insertBefore, int sheetCount)
		{
			// insertBefore may be SheetCount + 1, which appends.
			if (insertBefore < 1 || insertBefore > FSheets.Count + 1) FlxMessages.ThrowException(FlxErr.ErrInvalidIndex, insertBefore);
			// The source is held as an object, so it stays the right sheet when insertions shift
			// the indexes. A copyFrom above 0 is checked, and 0 or below gives empty sheets.
			TSheet source = copyFrom > 0 ? Sheet(copyFrom) : null;
			for (int i = 0; i < sheetCount; i++)
			{
				// Takes the first free name SheetN with N from SheetCount + 1 upward, ignoring
				// case; with Sheet1 and Sheet3 present, Sheet3 is taken and the new sheet is
				// Sheet4.
				int n = FSheets.Count + 1;
				while (GetSheetIndex("Sheet" + n.ToString(), false) > 0) n++;
				TSheet s = NewSheet(n);
				if (source != null)
				{
					foreach (KeyValuePair<int, SortedDictionary<int, TCell>> r in source.Rows)
					{
						SortedDictionary<int, TCell> nr = new SortedDictionary<int, TCell>();
						// Each cell is a new TCell, so later edits to a cell of one sheet do not
						// reach the other.
						foreach (KeyValuePair<int, TCell> c in r.Value) nr.Add(c.Key, new TCell { Value = c.Value.Value, XF = c.Value.XF });
						s.Rows.Add(r.Key, nr);
					}
					foreach (TXlsCellRange m in source.MergedCells) s.MergedCells.Add((TXlsCellRange)m.Clone());
					foreach (KeyValuePair<int, int> w in source.ColWidths) s.ColWidths.Add(w.Key, w.Value);
					foreach (KeyValuePair<int, int> h in source.RowHeights) s.RowHeights.Add(h.Key, h.Value);
					// Only cells, merged ranges, sizes and objects are copied; comments,
					// hyperlinks, charts and conditional formats are not.
					foreach (TShapeProperties o in source.Objects) s.Objects.Add(CopyObject(o));
				}
				// Inserted at insertBefore + i so the copies keep their order.
				FSheets.Insert(insertBefore - 1 + i, s);
			}
			// Keeps the active index on the same sheet after the sheets before it moved.
			if (FActiveSheet >= insertBefore) FActiveSheet += sheetCount;
		}
		#endregion
	}
}
