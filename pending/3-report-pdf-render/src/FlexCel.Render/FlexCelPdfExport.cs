using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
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
		private const float PageWidth = 595f;
		private const float PageHeight = 842f;
		private const float MarginX = 50.4f;
		private const float MarginY = 54f;
		private const float CellPadding = 2f;

		private ExcelFile workbook;
		private bool allowOverwritingFiles;
		private PdfWriter pdf;
		private readonly FlexCelPdfExportProgress progress = new FlexCelPdfExportProgress();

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
			progress.Clear();
			pdf = new PdfWriter();
			pdf.BeginDoc(outStream);
		}

		public void EndExport()
		{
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
			int saved = workbook.ActiveSheet;
			try
			{
				for (int sheet = 1; sheet <= workbook.SheetCount; sheet++)
				{
					workbook.ActiveSheet = sheet;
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
			int rowCount = workbook.RowCount;
			int colCount = workbook.ColCount;
			if (rowCount <= 0 || colCount <= 0) return;

			List<int> colBreaks = Breaks(colCount, width - 2 * MarginX, false);
			List<int> rowBreaks = Breaks(rowCount, height - 2 * MarginY, true);
			progress.SetTotalPage(progress.TotalPage + (colBreaks.Count - 1) * (rowBreaks.Count - 1));
			using (Font font = new Font("Arial", 10f))
			{
				for (int c = 0; c < colBreaks.Count - 1; c++)
				{
					for (int r = 0; r < rowBreaks.Count - 1; r++)
					{
						pdf.NewPage(width, height);
						progress.SetPage(pdf.PageCount);
						DrawPage(font, rowBreaks[r], rowBreaks[r + 1] - 1, colBreaks[c], colBreaks[c + 1] - 1, width);
					}
				}
			}
		}

		private float ColWidth(int col)
		{
			return workbook.GetColWidth(col, true) * 7f / 256f * 0.75f;
		}

		private float RowHeight(int row)
		{
			return workbook.GetRowHeight(row, true) / 20f;
		}

		/// <summary>
		/// The first row (column) of each page, and one past the last.
		/// </summary>
		private List<int> Breaks(int count, float room, bool rows)
		{
			List<int> result = new List<int>();
			result.Add(1);
			float used = 0;
			for (int i = 1; i <= count; i++)
			{
				float size = rows ? RowHeight(i) : ColWidth(i);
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

		private static string CellText(object value, out bool isNumber)
		{
			isNumber = value is double || value is int || value is DateTime;
			if (value == null) return string.Empty;
			if (value is double) return ((double)value).ToString("G10", CultureInfo.CurrentCulture);
			if (value is DateTime) return ((DateTime)value).ToString("d", CultureInfo.CurrentCulture);
			if (value is bool) return (bool)value ? "TRUE" : "FALSE";
			return Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		private void DrawPage(Font font, int row1, int row2, int col1, int col2, float pageWidth)
		{
			float[] left = new float[col2 - col1 + 2];
			left[0] = MarginX;
			for (int c = col1; c <= col2; c++) left[c - col1 + 1] = left[c - col1] + ColWidth(c);
			float top = MarginY;
			for (int r = row1; r <= row2; r++)
			{
				float rowHeight = RowHeight(r);
				for (int c = col1; c <= col2; c++)
				{
					TXlsCellRange merged = workbook.CellMergedBounds(r, c);
					if (merged.Top != r || merged.Left != c) continue;
					bool isNumber;
					string text = CellText(workbook.GetCellValue(r, c), out isNumber);
					if (text.Length == 0) continue;

					float x = left[c - col1];
					float right = left[Math.Min(merged.Right, col2) - col1 + 1];
					float bottom = top;
					for (int mr = r; mr <= Math.Min(merged.Bottom, row2); mr++) bottom += RowHeight(mr);
					if (merged.Right == c && !isNumber)
					{
						//text runs into the empty cells at its right, as Excel prints it.
						int next = c + 1;
						while (next <= col2 && workbook.GetCellValue(r, next) == null) next++;
						right = left[next - col1];
					}
					SizeF size = pdf.MeasureString(text, font);
					float textX = isNumber ? left[Math.Min(merged.Right, col2) - col1 + 1] - CellPadding - size.Width : x + CellPadding;
					pdf.SaveState();
					pdf.IntersectClip(RectangleF.FromLTRB(x, top, Math.Min(right, pageWidth - MarginX / 2), bottom));
					pdf.DrawString(text, font, Brushes.Black, textX, bottom - CellPadding);
					pdf.RestoreState();
				}
				top += rowHeight;
			}
		}

		public void Dispose()
		{
			if (pdf != null) pdf.Dispose();
			pdf = null;
			GC.SuppressFinalize(this);
		}
	}
}
