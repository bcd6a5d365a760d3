/*
 * Lays out the active sheet, or each visible sheet in turn, on fixed-size pages and draws them
 * through a PdfWriter. A document is opened by BeginExport, filled by one or more ExportSheet
 * calls and closed by EndExport; Export(Stream) runs all three for the active sheet. ExportSheet
 * picks the range to print and lowers the shared scale field until the page-count limits hold. It
 * then splits rows and columns into pages with Breaks and hands each page to DrawPage, which draws
 * fills, texts, borders and then the sheet's objects. Every size helper and the font cache read
 * the scale that ExportSheet last set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using FlexCel.Core;
using FlexCel.Pdf;

namespace FlexCel.Render
{
	/// <summary>
	/// Exports the sheets of a workbook to PDF, as they print: cells in pages of the paper size, down then over.
	/// </summary>
	public class FlexCelPdfExport : IDisposable
	{
		/// <summary>
		/// Page size in points; ExportSheet swaps the two for landscape.
		/// </summary>
		private const float PageWidth = 595f;
		private const float PageHeight = 842f;
		/// <summary>
		/// Horizontal margin on each side, so a portrait page leaves 595 - 2 * 50.4 = 494.2 points
		/// for columns.
		/// </summary>
		private const float MarginX = 50.4f;
		/// <summary>
		/// Vertical margin on each side, so a portrait page leaves 842 - 108 = 734 points for rows.
		/// </summary>
		private const float MarginY = 54f;
		private const float CellPadding = 2f;

		private ExcelFile workbook;
		private bool allowOverwritingFiles;
		private PdfWriter pdf;
		/// <summary>
		/// Page counters persist across sheets; only BeginExport clears them.
		/// </summary>
		private readonly FlexCelPdfExportProgress progress = new FlexCelPdfExportProgress();
		/// <summary>
		/// Fonts built by GetFont, keyed by name, scaled size and style. They are owned here and
		/// disposed in Dispose.
		/// </summary>
		private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
		/// <summary>
		/// Zoom factor for all sizes on the sheet being exported, set by the fit loop in
		/// ExportSheet.
		/// </summary>
		private float scale = 1;

		public FlexCelPdfExport() : this(null, false)
		{
		}

		public FlexCelPdfExport(ExcelFile aWorkbook, bool aAllowOverwritingFiles)
		{
			workbook = aWorkbook;
			allowOverwritingFiles = aAllowOverwritingFiles;
		}

		/// <summary>The workbook to export.</summary>
		public ExcelFile Workbook { get { return workbook; } set { workbook = value; } }

		/// <summary>Whether Export(fileName) may replace an existing file.</summary>
		public bool AllowOverwritingFiles { get { return allowOverwritingFiles; } set { allowOverwritingFiles = value; } }

		/// <summary>The page being exported.</summary>
		public FlexCelPdfExportProgress Progress { get { return progress; } }

		public void BeginExport(Stream outStream)
		{
			// Clears the counters before the new document so that ExportSheet can add each sheet's
			// page count to TotalPage.
			progress.Clear();
			pdf = new PdfWriter();
			pdf.BeginDoc(outStream);
		}

		public void EndExport()
		{
			// Must follow BeginExport; pdf is null before that and again after this call.
			pdf.EndDoc();
			pdf = null;
		}

		/// <summary>
		/// Exports the active sheet to a new document.
		/// </summary>
		public void Export(Stream outStream)
		{
			BeginExport(outStream);
			ExportSheet();
			EndExport();
		}

		public void Export(string fileName)
		{
			// With overwriting off, FileMode.CreateNew throws when the file already exists instead
			// of replacing it.
			using (FileStream fs = new FileStream(fileName, allowOverwritingFiles ? FileMode.Create : FileMode.CreateNew))
			{
				Export(fs);
			}
		}

		/// <summary>
		/// Exports every sheet of the workbook, one after the other, between BeginExport and EndExport.
		/// </summary>
		public void ExportAllVisibleSheets(bool resetPageNumberOnEachSheet, string bookmarkName)
		{
			// The loop changes ActiveSheet, so the caller's sheet is restored in finally, even
			// when an export throws.
			int saved = workbook.ActiveSheet;
			try
			{
				for (int sheet = 1; sheet <= workbook.SheetCount; sheet++)
				{
					workbook.ActiveSheet = sheet;
					// Hidden sheets give no pages.
					if (workbook.SheetVisible != TXlsSheetVisible.Visible) continue;
					ExportSheet();
				}
			}
			finally
			{
				workbook.ActiveSheet = saved;
			}
		}

		/// <summary>
		/// Exports the active sheet between BeginExport and EndExport.
		/// </summary>
		public void ExportSheet()
		{
			float width = workbook.PrintLandscape ? PageHeight : PageWidth;
			float height = workbook.PrintLandscape ? PageWidth : PageHeight;
			//the Print_Area of the sheet, else its cells and objects.
			TXlsCellRange range = workbook.GetNamedRange(TXlsNamedRange.GetInternalName(InternalNameRange.Print_Area), -1, workbook.ActiveSheet) ?? UsedRange(workbook);
			// An empty sheet with no objects yields a 0 bottom or right, so it adds no pages.
			if (range.Bottom <= 0 || range.Right <= 0) return;

			//fit to page: the largest whole percent (10% at least) at which the sheet takes no more pages than asked, 0 being any number.
			List<int> colBreaks, rowBreaks;
			// Breaks are recomputed at each percent. Example: 100 rows of 15 pt with one vertical
			// page asked: at 49% they take 735 > 734 points and break, at 48% they take 720, so
			// 48% is used.
			for (int percent = 100; ; percent--)
			{
				scale = percent / 100f;
				colBreaks = Breaks(range.Left, range.Right, width - 2 * MarginX, false);
				rowBreaks = Breaks(range.Top, range.Bottom, height - 2 * MarginY, true);
				// When fit to page is off, the first pass at 100% is kept. At 10% the loop stops
				// whether or not the limits are met.
				if (!workbook.PrintToFit || percent == 10 || ((workbook.PrintNumberOfHorizontalPages == 0 || colBreaks.Count - 1 <= workbook.PrintNumberOfHorizontalPages)
					&& (workbook.PrintNumberOfVerticalPages == 0 || rowBreaks.Count - 1 <= workbook.PrintNumberOfVerticalPages))) break;
			}
			// Breaks lists hold one entry past the last page, so each count minus 1 is a number of
			// pages.
			progress.SetTotalPage(progress.TotalPage + (colBreaks.Count - 1) * (rowBreaks.Count - 1));
			// Columns outer and rows inner: all row pages of one column band come before the next
			// band.
			for (int c = 0; c < colBreaks.Count - 1; c++)
			{
				for (int r = 0; r < rowBreaks.Count - 1; r++)
				{
					pdf.NewPage(width, height);
					progress.SetPage(pdf.PageCount);
					// Break entries are first indexes of pages, so the last row or column of a
					// page is the next entry minus 1.
					DrawPage(rowBreaks[r], rowBreaks[r + 1] - 1, colBreaks[c], colBreaks[c + 1] - 1, width);
				}
			}
		}

		/// <summary>
		/// The cells from A1 to the last used row and column, widened to each object's anchor.
		/// </summary>
		internal static TXlsCellRange UsedRange(ExcelFile workbook)
		{
			int rowCount = workbook.RowCount;
			int colCount = workbook.ColCount;
			// Object anchors can reach past the last cell with data, and the range grows to
			// include them.
			for (int i = 1; i <= workbook.ObjectCount; i++)
			{
				TClientAnchor anchor = workbook.GetObjectProperties(i, false).Anchor;
				rowCount = Math.Max(rowCount, anchor.Row2);
				colCount = Math.Max(colCount, anchor.Col2);
			}
			return new TXlsCellRange(1, 1, rowCount, colCount);
		}

		private float ColWidth(int col)
		{
			// Column width from the workbook, divided by ColMult, times 0.75 and the current
			// scale.
			return workbook.GetColWidth(col, true) / ExcelMetrics.ColMult(workbook) * 0.75f * scale;
		}

		private float RowHeight(int row)
		{
			// Row heights come in twentieths of a point: 300 gives 15 pt at 100%.
			return workbook.GetRowHeight(row, true) / 20f * scale;
		}

		/// <summary>
		/// The first row (column) of each page, and one past the last.
		/// </summary>
		private List<int> Breaks(int first, int count, float room, bool rows)
		{
			List<int> result = new List<int>();
			result.Add(first);
			float used = 0;
			for (int i = first; i <= count; i++)
			{
				float size = rows ? RowHeight(i) : ColWidth(i);
				// The used > 0 test keeps a row or column larger than the whole room on a page of
				// its own instead of adding empty pages. Example: 15 pt rows from 1 to 100 in 734
				// points give [1, 49, 97, 101].
				if (used + size > room && used > 0)
				{
					result.Add(i);
					used = 0;
				}
				used += size;
			}
			result.Add(count + 1);
			return result;
		}

		private string CellText(object value, TFlxFormat fmt, out bool isNumber, out Color color)
		{
			// Numbers are told apart from other values here so that general alignment can put them
			// on the right.
			isNumber = TExcelTypes.ConvertToAllowedObject(value, workbook.OptionsDates1904) is double;
			color = Color.Empty;
			// FormatValue can set color from the number format; Color.Empty means the format gave
			// none.
			return TFlxNumberFormat.FormatValue(value, fmt.Format, ref color, workbook).ToString();
		}

		private void DrawPage(int row1, int row2, int col1, int col2, float pageWidth)
		{
			// left[k] is the x of column col1 + k and its last entry is the right edge of col2;
			// top works the same for rows.
			float[] left = new float[col2 - col1 + 2];
			left[0] = MarginX;
			for (int c = col1; c <= col2; c++) left[c - col1 + 1] = left[c - col1] + ColWidth(c);
			float[] top = new float[row2 - row1 + 2];
			top[0] = MarginY;
			for (int r = row1; r <= row2; r++) top[r - row1 + 1] = top[r - row1] + RowHeight(r);

			//fills first, then the texts, then the borders over them.
			for (int pass = 0; pass < 3; pass++)
			{
				for (int r = row1; r <= row2; r++)
				{
					for (int c = col1; c <= col2; c++)
					{
						TXlsCellRange merged = workbook.CellMergedBounds(r, c);
						// Only the top-left cell of a merge draws it. A merge that starts on an
						// earlier page or column band is not drawn on this page.
						if (merged.Top != r || merged.Left != c) continue;
						// A merge running past the page is cut at the page's last row or column.
						RectangleF cell = RectangleF.FromLTRB(left[c - col1], top[r - row1], left[Math.Min(merged.Right, col2) - col1 + 1], top[Math.Min(merged.Bottom, row2) - row1 + 1]);
						TFlxFormat fmt = workbook.GetFormat(workbook.GetCellVisibleFormat(r, c));
						// A null result from the conditional formats keeps the base format.
						fmt = workbook.ConditionallyModifyFormat(fmt, r, c) ?? fmt;
						// Three passes over the same cells: a later cell's fill cannot cover text
						// that overflows into it, and borders stay on top.
						if (pass == 0) DrawFill(fmt, cell);
						else if (pass == 1) DrawText(fmt, r, c, merged, cell, left, col1, col2, pageWidth);
						else DrawBorders(fmt, cell);
					}
				}
			}

			//pictures and shapes over the cells.
			Support.ShapePropertiesList shapes = new Support.ShapePropertiesList();
			for (int i = 1; i <= workbook.ObjectCount; i++)
			{
				TShapeProperties shape = workbook.GetObjectProperties(i, true);
				shape.ZOrder = i;
				shapes.Add(shape);
			}
			// The font cache and renderer are built only when the sheet has objects.
			if (shapes.Count == 0) return;
			using (Support.FontCache fontCache = new Support.FontCache())
			{
				App.Spreadsheets.ShapeRenderer renderer = new App.Spreadsheets.ShapeRenderer(workbook, pdf, fontCache, scale, App.Spreadsheets.THidePrintObjects.None, false, new App.Spreadsheets.TextStyle(workbook, scale));
				// The objects are drawn in the rectangle taken by this page's cells, which ends at
				// the last left and top entries.
				renderer.DrawObjects(shapes, new TXlsCellRange(row1, col1, row2, col2), new RectangleF(MarginX, MarginY, left[left.Length - 1] - MarginX, top[top.Length - 1] - MarginY), false);
			}
		}

		private Color ToColor(TExcelColor color, Color automatic)
		{
			return color.ToColor(workbook, automatic);
		}

		private void DrawFill(TFlxFormat fmt, RectangleF cell)
		{
			TFlxFillPattern fill = fmt.FillPattern;
			// Only the foreground color is used, as a solid fill, for any pattern.
			if (fill.Pattern == TFlxPatternStyle.None || fill.Pattern == TFlxPatternStyle.Automatic) return;
			using (Brush brush = new SolidBrush(ToColor(fill.FgColor, Color.White)))
			{
				pdf.DrawAndFillRectangle(null, brush, cell.X, cell.Y, cell.Width, cell.Height);
			}
		}

		private void DrawBorders(TFlxFormat fmt, RectangleF cell)
		{
			TFlxBorders b = fmt.Borders;
			if (b == null) return;
			DrawBorder(b.Top, cell.Left, cell.Top, cell.Right, cell.Top);
			DrawBorder(b.Bottom, cell.Left, cell.Bottom, cell.Right, cell.Bottom);
			DrawBorder(b.Left, cell.Left, cell.Top, cell.Left, cell.Bottom);
			DrawBorder(b.Right, cell.Right, cell.Top, cell.Right, cell.Bottom);
		}

		private void DrawBorder(TFlxOneBorder border, float x1, float y1, float x2, float y2)
		{
			if (border.Style == TFlxBorderStyle.None) return;
			// Medium borders are 1.5 wide and every other style 0.75.
			float width = border.Style == TFlxBorderStyle.Medium ? 1.5f : 0.75f;
			using (Pen pen = new Pen(ToColor(border.Color, Color.Black), width))
			{
				pdf.DrawLine(pen, x1, y1, x2, y2);
			}
		}

		private Font GetFont(TFlxFont f)
		{
			FontStyle style = FontStyle.Regular;
			if ((f.Style & TFlxFontStyles.Bold) != 0) style |= FontStyle.Bold;
			if ((f.Style & TFlxFontStyles.Italic) != 0) style |= FontStyle.Italic;
			if ((f.Style & TFlxFontStyles.StrikeOut) != 0) style |= FontStyle.Strikeout;
			if (f.Underline != TFlxUnderline.None) style |= FontStyle.Underline;
			// The cache key holds the scaled size, so the same font at another fit percent gets
			// its own Font.
			string key = f.Name + "|" + f.Size20 * scale + "|" + (int)style;
			Font result;
			if (!fonts.TryGetValue(key, out result))
			{
				// Sizes below 20 twentieths are raised to 1 pt before scaling.
				result = new Font(f.Name, Math.Max(f.Size20, 20) / 20f * scale, style);
				fonts.Add(key, result);
			}
			return result;
		}

		/// <summary>
		/// The lines of a text that wraps in width, breaking at spaces and at line ends.
		/// </summary>
		private List<string> WrapLines(string text, Font font, float width)
		{
			List<string> result = new List<string>();
			// Line ends split paragraphs first, then spaces split each paragraph into words.
			foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
			{
				string line = string.Empty;
				foreach (string word in paragraph.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					// A word longer than the width still goes on a line of its own, since the
					// first word of a line is never measured.
					if (line.Length > 0 && pdf.MeasureString(candidate, font).Width > width)
					{
						result.Add(line);
						line = word;
					}
					else line = candidate;
				}
				// An empty paragraph still adds an empty line, so blank lines keep their height.
				result.Add(line);
			}
			return result;
		}

		private void DrawText(TFlxFormat fmt, int r, int c, TXlsCellRange merged, RectangleF cell, float[] left, int col1, int col2, float pageWidth)
		{
			bool isNumber;
			Color color;
			string text = CellText(workbook.GetCellValue(r, c), fmt, out isNumber, out color);
			if (text.Length == 0) return;
			Font font = GetFont(fmt.Font);
			THFlxAlignment h = fmt.HAlignment;
			// General alignment puts numbers on the right and all other values on the left.
			if (h == THFlxAlignment.general) h = isNumber ? THFlxAlignment.right : THFlxAlignment.left;

			float clipRight = cell.Right;
			List<string> lines;
			if (fmt.WrapText) lines = WrapLines(text, font, cell.Width - 2 * CellPadding);
			else
			{
				lines = new List<string>();
				lines.Add(text);
				// Only the last column of a non-wrapped, left-aligned cell can overflow.
				if (merged.Right == c && h == THFlxAlignment.left)
				{
					//text runs into the empty cells at its right, as Excel prints it.
					int next = c + 1;
					while (next <= col2 && workbook.GetCellValue(r, next) == null) next++;
					// The clip ends at the left edge of the first non-empty cell. If the page's
					// last column is reached, it ends at the right edge of col2.
					clipRight = left[next - col1];
				}
			}

			// One line height, from the size of "Ag" in this font, is used for every line.
			float lineHeight = pdf.MeasureString("Ag", font).Height;
			float textHeight = lineHeight * lines.Count;
			float y;
			// y starts one line height below the top of the text block, and each line moves it
			// down by one line height.
			if (fmt.VAlignment == TVFlxAlignment.top) y = cell.Top + CellPadding + lineHeight;
			else if (fmt.VAlignment == TVFlxAlignment.center) y = cell.Top + (cell.Height - textHeight) / 2 + lineHeight;
			else y = cell.Bottom - CellPadding - textHeight + lineHeight;

			using (Brush brush = new SolidBrush(color.IsEmpty ? ToColor(fmt.Font.Color, Color.Black) : color)) //the color of the number format ([Red]) first
			{
				pdf.SaveState();
				// The clip also stops half a margin before the page's right edge.
				pdf.IntersectClip(RectangleF.FromLTRB(cell.Left, cell.Top, Math.Min(clipRight, pageWidth - MarginX / 2), cell.Bottom));
				foreach (string line in lines)
				{
					float w = pdf.MeasureString(line, font).Width;
					float x = h == THFlxAlignment.right ? cell.Right - CellPadding - w
						: h == THFlxAlignment.center ? cell.Left + (cell.Width - w) / 2
						: cell.Left + CellPadding + fmt.Indent * 9f;
					pdf.DrawString(line, font, brush, x, y);
					y += lineHeight;
				}
				pdf.RestoreState();
			}
		}

		public void Dispose()
		{
			// Disposes the cached fonts and any open writer. An export left unfinished by
			// EndExport has its writer disposed here.
			foreach (Font f in fonts.Values) f.Dispose();
			fonts.Clear();
			if (pdf != null) pdf.Dispose();
			pdf = null;
			GC.SuppressFinalize(this);
		}
	}
}
