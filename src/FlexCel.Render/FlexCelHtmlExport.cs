using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using App.Spreadsheets;
using FlexCel.Core;

namespace FlexCel.Render
{
	/// <summary>
	/// Exports a sheet of a workbook to an HTML table, with a CSS class for each cell format, merged cells as
	/// spanning cells, and column widths and row heights as the sheet has them. Export(fileName) writes the pictures,
	/// shapes and charts of the sheet as PNG files beside the page, each shown at its anchor cell.
	/// </summary>
	public class FlexCelHtmlExport
	{
		private ExcelFile workbook;
		private bool allowOverwritingFiles;
		private readonly TGeneratedFiles generatedFiles = new TGeneratedFiles();
		private IHtmlFontEvent htmlFont;

		public FlexCelHtmlExport() : this(null, false)
		{
		}

		public FlexCelHtmlExport(ExcelFile aWorkbook, bool aAllowOverwritingFiles)
		{
			workbook = aWorkbook;
			allowOverwritingFiles = aAllowOverwritingFiles;
		}

		/// <summary>The workbook to export.</summary>
		public ExcelFile Workbook { get { return workbook; } set { workbook = value; } }

		/// <summary>Whether Export(fileName) may replace existing files.</summary>
		public bool AllowOverwritingFiles { get { return allowOverwritingFiles; } set { allowOverwritingFiles = value; } }

		/// <summary>Changes the font family the CSS gives each font.</summary>
		public IHtmlFontEvent HtmlFont { get { return htmlFont; } set { htmlFont = value; } }

		/// <summary>The files the last Export(fileName) wrote.</summary>
		public TGeneratedFiles GeneratedFiles { get { return generatedFiles; } }

		/// <summary>
		/// Writes the active sheet to an HTML file.
		/// </summary>
		public void Export(string fileName)
		{
			// Cleared first, so GeneratedFiles lists only this run's files.
			generatedFiles.Clear();
			// With overwriting off, CreateNew throws if the file exists. The encoder writes no
			// byte order mark.
			using (FileStream fs = new FileStream(fileName, allowOverwritingFiles ? FileMode.Create : FileMode.CreateNew))
			using (StreamWriter html = new StreamWriter(fs, new UTF8Encoding(false)))
			{
				Export(html, null, fileName);
			}
			// The page is listed only after its writer closed without throwing.
			generatedFiles.Add(fileName, FileKind.html);
		}

		/// <summary>
		/// Writes the active sheet as an HTML page. With a css that has a writer, the classes go there and the page links
		/// its url; else they go in the page.
		/// </summary>
		public void Export(TextWriter html, TCssInformation css)
		{
			Export(html, css, null);
		}

		private void Export(TextWriter html, TCssInformation css, string htmlFileName)
		{
			RenderContext context = new RenderContext(css, null, htmlFont);
			// Pictures are written only for file exports, because their names come from the page's
			// file name.
			if (htmlFileName != null) SaveImages(context, htmlFileName);
			context.MergedRanges = new MergedRangeMap();
			// Grown below by every merge up to RowCount and ColCount, so a merge reaching past the
			// used range gets all its rows and columns.
			TXlsCellRange used = FlexCelPdfExport.UsedRange(workbook); //the objects' cells too, as the PDF prints them
			int rowCount = used.Bottom;
			int colCount = used.Right;
			for (int r = workbook.RowCount; r >= 1; r--)
			{
				for (int c = workbook.ColCount; c >= 1; c--)
				{
					TXlsCellRange merged = workbook.CellMergedBounds(r, c);
					rowCount = Math.Max(rowCount, merged.Bottom);
					colCount = Math.Max(colCount, merged.Right);
				}
			}
			context.Hyperlinks.IndexHyperlinks(workbook, new TXlsCellRange(1, 1, rowCount, colCount));
			// The extra row and column keep indices 1-based like rows and columns, and index 0 is
			// unused.
			TFlxFormat[,] formats = new TFlxFormat[rowCount + 1, colCount + 1];
			for (int r = 1; r <= rowCount; r++)
			{
				for (int c = 1; c <= colCount; c++)
				{
					TXlsCellRange merged = workbook.CellMergedBounds(r, c);
					// Each merged range is added once, from its top-left cell.
					if (merged.Top == r && merged.Left == c) context.MergedRanges.Add(merged.Top, merged.Left, merged.Bottom, merged.Right);
					formats[r, c] = context.HtmlOptions.GetCellVisibleFormatDef(workbook, r, c, false);
					// Every format is registered before the head is written, because the head
					// lists all classes.
					context.Styles.Add(workbook, context.FontHandler, formats[r, c]);
				}
			}

			html.WriteLine("<!DOCTYPE html>");
			html.WriteLine("<html>");
			html.WriteLine("<head>");
			html.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
			html.WriteLine("<title>" + WebUtility.HtmlEncode(workbook.SheetName) + "</title>");
			if (context.CssInfo.Data != null)
			{
				WriteClasses(context.CssInfo.Data, context.Styles);
				html.WriteLine("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + WebUtility.HtmlEncode(context.CssInfo.Url) + "\">");
			}
			else
			{
				html.WriteLine("<style type=\"text/css\">");
				html.WriteLine("table {border-collapse:collapse; table-layout:fixed}");
				WriteClasses(html, context.Styles);
				html.WriteLine("</style>");
			}
			html.WriteLine("</head>");
			html.WriteLine("<body>");
			html.WriteLine("<table>");
			for (int c = 1; c <= colCount; c++)
			{
				// Scaled by 0.75. For example, 100 after dividing by ColMult becomes 75pt.
				html.WriteLine("<col style=\"width:" + Points(workbook.GetColWidth(c, true) / ExcelMetrics.ColMult(workbook) * 0.75f) + "\">");
			}
			for (int r = 1; r <= rowCount; r++)
			{
				// Divided by 20. For example, 300 becomes 15pt.
				html.WriteLine("<tr style=\"height:" + Points(workbook.GetRowHeight(r, true) / 20f) + "\">");
				for (int c = 1; c <= colCount; c++)
				{
					TXlsCellRange merged = context.MergedRanges.GetRange(r, c);
					// Other cells of a merge write no td; rowspan and colspan fill their place.
					if (merged.Top != r || merged.Left != c) continue;
					StringBuilder td = new StringBuilder("<td class=\"flx");
					td.Append(context.Styles[formats[r, c]].ClassIndex.ToString(CultureInfo.InvariantCulture)).Append('"');
					if (merged.RowCount > 1) td.Append(" rowspan=\"").Append(merged.RowCount.ToString(CultureInfo.InvariantCulture)).Append('"');
					if (merged.ColCount > 1) td.Append(" colspan=\"").Append(merged.ColCount.ToString(CultureInfo.InvariantCulture)).Append('"');
					td.Append('>');
					ImageInfo[,][] images;
					// Pictures anchored anywhere in the merged region are drawn in its top-left
					// cell.
					if (context.Images.TryGetRegion(r, c, merged.RowCount, merged.ColCount, out images)) td.Append(ImagesHtml(images));
					int link;
					// A link with a blocked scheme leaves the cell text without an anchor.
					bool linked = context.Hyperlinks.TryGetValue(IntPairPacking.PackInts(r, c), out link) && IsAllowedLink(LinkUrl(workbook.GetHyperLink(link)));
					if (linked) td.Append("<a href=\"").Append(WebUtility.HtmlEncode(LinkUrl(workbook.GetHyperLink(link)))).Append("\">");
					td.Append(CellHtml(workbook.GetCellValue(r, c), formats[r, c]));
					if (linked) td.Append("</a>");
					td.Append("</td>");
					html.WriteLine(td.ToString());
				}
				html.WriteLine("</tr>");
			}
			html.WriteLine("</table>");
			html.WriteLine("</body>");
			html.WriteLine("</html>");
		}

		/// <summary>
		/// Renders each object of the sheet to a PNG file named after the HTML file, the sheet and its index, and
		/// indexes it at its anchor cell.
		/// </summary>
		private void SaveImages(RenderContext context, string htmlFileName)
		{
			// For example, "Book.html" and sheet "Sheet1" give "Book_Sheet1_1.png" in the page's
			// folder. The sheet name is used as it stands.
			string stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(htmlFileName)), Path.GetFileNameWithoutExtension(htmlFileName) + "_" + workbook.SheetName + "_");
			for (int i = 1; i <= workbook.ObjectCount; i++)
			{
				TShapeProperties shape = workbook.GetObjectProperties(i, true);
				PointF offset; RectangleF clientRect; Size size;
				using (Image img = workbook.RenderObject(i, 96, shape, SmoothingMode.AntiAlias, InterpolationMode.HighQualityBicubic, true, true, Color.Transparent, out offset, out clientRect, out size))
				{
					// Objects that render to nothing are skipped, but i still advances, so the
					// numbers can have gaps.
					if (img == null) continue;
					string file = stem + i.ToString(CultureInfo.InvariantCulture) + ".png";
					new ImageFileSaver(img, THtmlImageFormat.Png).Save(true, allowOverwritingFiles, file);
					generatedFiles.Add(file, FileKind.image);
					// Only the file name is kept, so src is relative to the page's folder.
					context.Images.Add(shape.Anchor.Row1, shape.Anchor.Col1, new ImageInfo(shape.Anchor.Row1, shape.Anchor.Col1, size.Width, size.Height, Path.GetFileName(file),
						true, 96, size, offset, clientRect, shape.ShapeName, null, 0, THtmlImageFormat.Png, null));
				}
			}
		}

		private static string ImagesHtml(ImageInfo[,][] images)
		{
			StringBuilder result = new StringBuilder("<div style=\"position:relative\">");
			foreach (ImageInfo[] cellImages in images)
			{
				if (cellImages == null) continue;
				foreach (ImageInfo img in cellImages)
				{
					// Positions are in points, relative to the cell's div.
					result.Append("<img src=\"").Append(Uri.EscapeDataString(img.FileName)).Append("\" alt=\"").Append(WebUtility.HtmlEncode(img.AltText))
						.Append("\" style=\"position:absolute; left:").Append(Points(img.Offset.X)).Append("; top:").Append(Points(img.Offset.Y))
						.Append("; width:").Append(Points(img.ClipRect.Width)).Append("; height:").Append(Points(img.ClipRect.Height)).Append("\">");
				}
			}
			return result.Append("</div>").ToString();
		}

		/// <summary>The address a hyperlink opens: its url or file, then its place there (a cell of this workbook when it has no file).</summary>
		private static string LinkUrl(THyperLink link)
		{
			return string.IsNullOrEmpty(link.TextMark) ? link.Text : link.Text + "#" + link.TextMark;
		}

		/// <summary>Whether an address uses no script scheme (javascript, vbscript or data).</summary>
		private static bool IsAllowedLink(string url)
		{
			if (url == null) return true;
			// Control characters and spaces are dropped before looking for the scheme, so a
			// leading space or a tab inside the name does not hide it.
			StringBuilder sb = new StringBuilder();
			foreach (char ch in url) if (ch > ' ') sb.Append(ch);
			string t = sb.ToString();
			int colon = t.IndexOf(':');
			// No colon, or a '/', '?', '#' or '\' before the first colon, means no scheme. For
			// example, "a/b:c" is treated as a path.
			if (colon < 0 || t.IndexOfAny(new char[] { '/', '?', '#', '\\' }, 0, colon) >= 0) return true;
			string scheme = t.Substring(0, colon).ToLowerInvariant();
			return scheme != "javascript" && scheme != "vbscript" && scheme != "data";
		}

		private static string Points(float value)
		{
			// The invariant culture keeps '.' as the decimal point, with at most two decimals:
			// 10.5 gives "10.5pt" and 3 gives "3pt".
			return value.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
		}

		private static void WriteClasses(TextWriter css, StyleCache styles)
		{
			foreach (string cssText in styles.GetClassNames())
			{
				css.WriteLine(".flx" + styles.GetClassIndex(cssText).ToString(CultureInfo.InvariantCulture) + " {");
				// Only the opening brace is written here, so cssText has to close the rule itself.
				css.Write(cssText);
			}
		}

		/// <summary>
		/// The text of a value, encoded for HTML. Numbers and dates of a cell with General alignment align right.
		/// </summary>
		private string CellHtml(object value, TFlxFormat format)
		{
			// A null value writes a non-breaking space rather than an empty cell.
			if (value == null) return "&nbsp;";
			Color color = Color.Empty;
			string text = TFlxNumberFormat.FormatValue(value, format.Format, ref color, workbook).ToString();
			// Dates convert to double too, so they align right like numbers.
			bool isNumber = TExcelTypes.ConvertToAllowedObject(value, workbook.OptionsDates1904) is double;
			// "\r\n" is replaced first, so it becomes one break rather than two.
			string encoded = WebUtility.HtmlEncode(text).Replace("\r\n", "<br>").Replace("\n", "<br>");
			if (!color.IsEmpty) encoded = "<span style=\"color:" + HtmlHelpers.GetColor(workbook, color, Color.Black) + "\">" + encoded + "</span>"; //the color of the number format ([Red])
			if (isNumber && format.HAlignment == THFlxAlignment.general) return "<div style=\"text-align:right\">" + encoded + "</div>";
			return encoded;
		}
	}
}
