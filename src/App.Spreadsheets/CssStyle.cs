using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Drawing.Drawing2D;
using System.Security;
using FlexCel.Core;
using App.Spreadsheets;
using Formatting;
using Support;
using FlexCel.Render;
using FlexCel.Report;
using FlexCel.Pdf;







namespace App.Spreadsheets {
internal class RenderContext {
	internal ImageIndex Images;
	internal ImageFileList ImageFiles;
	internal HeaderFooterList HeaderFooters;
	internal HyperlinkIndex Hyperlinks;
	internal FormatResolver HtmlOptions;
	internal StyleCache Styles;
	internal TCssInformation CssInfo;
	internal TSheetSelector Selector;
	internal IHtmlFontEvent FontHandler;
	internal MergedRangeMap MergedRanges;
	internal NamedRangeIndex NamedRanges;

	public RenderContext(TCssInformation aCssInformation, TSheetSelector aSheetSelector, IHtmlFontEvent aHtmlFontEvent) {
		Selector = aSheetSelector;
		Images = new ImageIndex();
		ImageFiles = new ImageFileList();
		HeaderFooters = new HeaderFooterList();
		Hyperlinks = new HyperlinkIndex();
		HtmlOptions = new FormatResolver();
		FontHandler = aHtmlFontEvent;
		// A null argument gets a fresh TCssInformation. Styles then refers to the same cache as
		// CssInfo.styles, so styles added through either are shared.
		if (aCssInformation == null) CssInfo = new TCssInformation(null, null);
		else CssInfo = aCssInformation;

		Styles = CssInfo.styles;
	}
}
}
namespace App.Spreadsheets {
internal class ImageInfo {
	internal int ImageRow;
	internal int ImageColumn;
	internal int PixelWidth;
	internal int PixelHeight;
	internal string FileName;
	internal bool IsTransparent;
	internal int Dpi;
	internal Size ImageSize;
	internal RectangleF ClipRect;
	internal PointF Offset;
	internal string AltText;
	internal string CssClass;
	internal int Border;
	internal THtmlImageFormat OutputFormat;
	internal string Alias;

	internal ImageInfo(int imageRow, int imageColumn, int pixelWidth, int pixelHeight, string fileName, bool isTransparent,
		int dpi, Size imageSize, PointF offset, RectangleF clipRect, string altText,
		string cssClass, int border, THtmlImageFormat outputFormat, String alias)
	{
		ImageRow = imageRow;
		ImageColumn = imageColumn;
		PixelWidth = pixelWidth;
		PixelHeight = pixelHeight;
		FileName = fileName;
		IsTransparent = isTransparent;
		Dpi = dpi;
		ImageSize = imageSize;
		ClipRect = clipRect;
		Offset = offset;
		AltText = altText;
		CssClass = cssClass;
		Border = border;
		OutputFormat = outputFormat;
		Alias = alias;
	}
}
}
namespace App.Spreadsheets {
 internal class ImageIndex : Dictionary<long, ImageInfo[]> {
	/// <summary>
	/// Each cell keeps every image added to it, in order of addition. The array is copied on every
	/// append.
	/// </summary>
	public void Add(int row, int col, ImageInfo p) {
		long index = IntPairPacking.PackInts(row, col);

		ImageInfo[] al;
		if (TryGetValue(index, out al)) {
			ImageInfo[] tempAl = new ImageInfo[al.Length + 1];
			Array.Copy(al, 0, tempAl, 0, al.Length);
			tempAl[al.Length] = p;
			al = tempAl;
		} else {
			al = new ImageInfo[1] {p};
		}

		this[index] = al;
	}

	/// <summary>
	/// The result array is created on the first cell that has images. A region with no images, or
	/// with zero height or width, returns false and a null array. Cells without images stay null
	/// inside a non-null result.
	/// </summary>
	public bool TryGetRegion(int row, int col, int height, int width, out ImageInfo[,][] bitmapList) {
		bitmapList = null;

		for (int i = 0; i < height; i++) {
			for (int j = 0; j < width; j++) {
				ImageInfo[] al;
				if (TryGetValue(IntPairPacking.PackInts(row + i, col + j), out al)) {
					if (bitmapList == null) {
						bitmapList = new ImageInfo[height, width][];
					}
					bitmapList[i, j] = al;
				}
			}
		}
		return bitmapList != null;
	}
 }
}
namespace App.Spreadsheets {
 
 internal class ImageFileInfo {
	internal int Row;
	internal int Column;
	internal string FilePath;
	internal bool IsEmbedded;
	internal THtmlImageFormat ImageFormat;
	internal string Caption;
	internal ImageFileInfo(int row, int col, string file, bool isEmbedded, THtmlImageFormat imageFormat, string caption) {
		this.Row = row;
		this.Column = col;
		this.FilePath = file;
		this.IsEmbedded = isEmbedded;
		this.ImageFormat = imageFormat;
		this.Caption = caption;
	}	
 }
}
namespace App.Spreadsheets {
 
 internal class ImageFileList: List<ImageFileInfo> {
 }
}
namespace App.Spreadsheets {
 
 internal class HeaderFooterInfo {
	internal THeaderAndFooterPos Position;
	internal string Content;
	internal string Tag;
	internal bool IsOddPage;
	internal THtmlImageFormat ImageFormat;
	internal HeaderFooterInfo(THeaderAndFooterPos region, string file, bool isOddPage, THtmlImageFormat imageFormat, string tag) {
		this.Position = region;
		this.IsOddPage = isOddPage;
		this.Content = file;
		this.ImageFormat = imageFormat;
		this.Tag = tag;
	}
 }
}
namespace App.Spreadsheets {
 
 internal class HeaderFooterList: List<HeaderFooterInfo> {
 }
}
namespace App.Spreadsheets  {
 
 internal class HyperlinkIndex: Dictionary<long, int> {
	internal void IndexHyperlinks(ExcelFile xls, TXlsCellRange cr) {
		//We traverse downwards, so the first link that is found wins.
		for (int i = xls.HyperLinkCount; i > 0; i--) {
			TXlsCellRange linkRange = xls.GetHyperLinkCellRange(i);
			if (linkRange.Top >= cr.Top && linkRange.Top <= cr.Bottom
				&& linkRange.Left >= cr.Left && linkRange.Left <= cr.Right) {
				this[IntPairPacking.PackInts(linkRange.Top, linkRange.Left)] = i;
			}
		}
	}
 }
}
namespace App.Spreadsheets {
 
 internal class NamedRangeIndex: Dictionary<CellKey, TXlsNamedRange> {
	internal void IndexNamedRanges(ExcelFile xls, TXlsCellRange cr) {
		// Counting down leaves the lowest-indexed named range in a cell as the entry. Only ranges
		// on the active sheet that are not built-in and start inside cr are kept.
		for (int i = xls.NamedRangeCount; i > 0; i--) {
			TXlsNamedRange nr = xls.GetNamedRange(i);
			if (nr.SheetIndex == xls.ActiveSheet && !nr.BuiltIn
				&& nr.Top >= cr.Top && nr.Top <= cr.Bottom
				&& nr.Left >= cr.Left && nr.Left <= cr.Right) {

				this[new CellKey(nr.Top, nr.Left)] = nr;
			}
		}
	}
 }
}
namespace App.Spreadsheets {
 
 internal class StyleCache 
 	{
		private Dictionary<TFlxFormat, CssStyle> styles;
		private Dictionary<TFlxFont, string> fonts;
		private Dictionary<string, int> styleNames;

		internal StyleCache() {
			styles = new Dictionary<TFlxFormat, CssStyle>(new FormatComparer());
			fonts = new Dictionary<TFlxFont, string>();
			styleNames = new Dictionary<string, int>();
		}

		public void Add(ExcelFile xls, IHtmlFontEvent htmlFontEvent, TFlxFormat format) 
		{
			// The key is compared with FormatComparer, so a format equal in rendered properties to
			// one already added is skipped.
			if (styles.ContainsKey(format)) return;

			string fontName;
			
			if (!fonts.TryGetValue(format.Font, out fontName)) 
			{
				string resultFontFamilyName = format.Font.Name;
				string fontFamilyName = resultFontFamilyName;
				
				// Family names containing a space are wrapped in single quotes for CSS. The font
				// event may still replace the value, and the result is cached per font.
				if (resultFontFamilyName != null && resultFontFamilyName.IndexOf(" ") >= 0) 
					fontFamilyName = "'" + resultFontFamilyName + "'";

				HtmlFontEventArgs args = new HtmlFontEventArgs(xls, format.Font, fontFamilyName);
				if (htmlFontEvent != null) htmlFontEvent.DoHtmlFont(args);
				fontName = args.FontFamily;

				fonts.Add(format.Font, fontName);
			}

			// The new style is offered the next free class index. If an identical CSS text already
			// has an index, that one is reused, so indexes stay dense from 0. For example, styles
			// A, B and then C with A's CSS get 0, 1 and 0, and the class count stays 2.
			CssStyle style = new CssStyle(xls, format, styleNames.Count, fontName);
			
			int idx;
			if (styleNames.TryGetValue(style.CssText, out idx)) style.ClassIndex = idx;
			else styleNames.Add(style.CssText, style.ClassIndex);

			styles.Add(format, style);
		}

		public CssStyle this[TFlxFormat format]
		{
			get {
				return styles[format];
			}
		}

		internal bool TryGetStyle(TFlxFormat format, out CssStyle style)
		{
			return styles.TryGetValue(format, out style);
		}

		internal int GetClassCount() {
			return styleNames.Count;
		}

		public IEnumerable<string> GetClassNames() {
			return styleNames.Keys;
		}

		internal int GetClassIndex(string style) {
			return styleNames[style];
		}
	}
}
namespace App.Spreadsheets  {
 
 /// <summary>
 /// Compares only the properties BuildCss writes, so formats that render to the same CSS share one
 /// cached style. A property added to BuildCss must also be added to Equals and GetHashCode, or
 /// different formats would reuse a wrong style.
 /// </summary>
 internal class FormatComparer: IEqualityComparer<TFlxFormat> {

	public bool Equals(TFlxFormat x, TFlxFormat y) {
		// This mirrors BuildCss: a solid fill shows its foreground color, and every other pattern
		// shows its background color.
		if (x.FillPattern.Pattern == TFlxPatternStyle.Solid) {
			if (y.FillPattern.Pattern != TFlxPatternStyle.Solid) return false;
			if (x.FillPattern.FgColor != y.FillPattern.FgColor) return false;
		} else {
			if (y.FillPattern.Pattern == TFlxPatternStyle.Solid) return false;
			if (x.FillPattern.BgColor != y.FillPattern.BgColor) return false;
		}
		
		if (x.Font.Color != y.Font.Color) return false;
		if (x.Font.Size20 != y.Font.Size20) return false;
		if (x.Font.Style != y.Font.Style) return false;
		if (x.Font.Name != y.Font.Name) return false;
		if (x.HAlignment != y.HAlignment) return false;
		if (x.VAlignment != y.VAlignment) return false;
		if (CssStyle.NeedsWrapping(x) != CssStyle.NeedsWrapping(y)) return false;

		return true;
	}

	public int GetHashCode(TFlxFormat obj) {
		return HashCombiner.HashObjects(new object[] { TFlxPatternStyle.Solid == obj.FillPattern.Pattern? obj.FillPattern.FgColor: obj.FillPattern.BgColor, obj.Font.Color, obj.Font.Size20, (int) obj.Font.Style, obj.Font.Name, (int) obj.HAlignment, (int) obj.VAlignment, CssStyle.NeedsWrapping(obj) });
	}  
 }
}
namespace App.Spreadsheets  {
 internal struct CssStyle: IComparable {
	internal int ClassIndex;
	internal string CssText;

		public CssStyle(ExcelFile xls, TFlxFormat format, int formatIndex, string fontName) {
			ClassIndex = formatIndex;
			CssText = BuildCss(xls, format, fontName);
		}

		internal static bool NeedsWrapping(TFlxFormat format) {
			return format.WrapText || format.HAlignment == THFlxAlignment.justify || format.VAlignment == TVFlxAlignment.justify;
		}

		internal static string BuildCss(ExcelFile xls, TFlxFormat format, string fontName) {
			StringBuilder sb = new StringBuilder();

			if (TFlxPatternStyle.Solid == format.FillPattern.Pattern) 
				WriteLn(sb, "  background-color:" + HtmlHelpers.GetColor(xls, format.FillPattern.FgColor, Color.White) + ";");
			else 
				WriteLn(sb, "  background-color:" + HtmlHelpers.GetColor(xls, format.FillPattern.BgColor, Color.White) + ";");
			WriteLn(sb, "  color:" + HtmlHelpers.GetColor(xls, format.Font.Color, Color.Black) + ";");
			sb.Append("  font-size:");
			// Size20 is in twentieths of a point, so 230 gives "11.5" and 220 gives "11". The
			// invariant culture keeps the decimal separator a dot under any locale.
			sb.Append((format.Font.Size20/20.0).ToString("0.#", CultureInfo.InvariantCulture));
			WriteLn(sb, "pt;" );

			string fontWeight = ((format.Font.Style & TFlxFontStyles.Bold) == 0? "normal": "bold");
			WriteLn(sb, "  font-weight:" + fontWeight + ";");

			string fontStyle = ((format.Font.Style & TFlxFontStyles.Italic) == 0? "normal": "italic");
			WriteLn(sb, "  font-style:" + fontStyle + ";");
			WriteLn(sb, "  font-family:" + fontName + ";");

			string hAlign = "left";
			switch (format.HAlignment) {
				case  THFlxAlignment.left:
					hAlign = "left";
					break;
				case  THFlxAlignment.center:
					hAlign = "center";
					break;
				case  THFlxAlignment.right:
					hAlign = "right";
					break;
				case  THFlxAlignment.fill:
				case  THFlxAlignment.justify:
				case  THFlxAlignment.center_across_selection:
				case  THFlxAlignment.distributed:
					hAlign = "justify";
					break;
				// General alignment, and any value not listed, keeps the default of left.
				case  THFlxAlignment.general:
					break;
			}
			WriteLn(sb, "  text-align:" + hAlign + ";");

			string vAlign = "top";
			switch (format.VAlignment) {
				case TVFlxAlignment.top:
					vAlign = "top";
					break;
				case TVFlxAlignment.center:
					vAlign = "middle";
					break;
				case TVFlxAlignment.bottom:
					vAlign = "bottom";
					break;
				// Justify and distributed vertical alignment fall back to top. They are instead
				// rendered through white-space, which NeedsWrapping turns to normal.
				case TVFlxAlignment.justify:
				case TVFlxAlignment.distributed:
					break;
			}
			WriteLn(sb, "  vertical-align:" + vAlign + ";");

			string wrap = NeedsWrapping(format)? "normal": "nowrap";
			WriteLn(sb, "  white-space:" + wrap + ";");

			// The text holds the declarations and the closing brace only, with lines ending in
			// CRLF. Formats that render alike therefore give identical CssText, which StyleCache
			// uses to share class indexes.
			WriteLn(sb, " }");

			return sb.ToString();
		}

		private static void WriteLn(StringBuilder sb, string s) {
			sb.Append(s);
			sb.Append("\r\n");
		}

		/// <summary>
		/// Sorts by CSS text. Any object that is not a CssStyle is reported as greater than this
		/// one.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is CssStyle))return -1;
			CssStyle other = (CssStyle) obj;
			
			return CssText.CompareTo(other.CssText);
		}
 }
}
namespace App.Spreadsheets {
 
 internal class MergedRangeMap {
		internal Dictionary<int, RangeBucket> RangesByRow;

		internal MergedRangeMap() {
			RangesByRow = new Dictionary<int, RangeBucket>();
		}

		/// <summary>
		/// Inverted ranges and single cells are ignored, since a single cell needs no merge entry.
		/// </summary>
		internal void Add(int top, int left, int bottom, int right) {

			if (bottom < top || right < left) return;
			if (top == bottom && left == right) return;

			CellRangeSpan mcr = new CellRangeSpan(top, left, bottom, right);
			Add(mcr);
		}

		/// <summary>
		/// The dictionary is keyed by column, even though the field is named RangesByRow.
		/// </summary>
		private bool TryGetMergedCells(int column, out RangeBucket mc)  {
			return RangesByRow.TryGetValue(column, out mc);
		}

			
		/// <summary>
		/// Each column's bucket may merge the span with overlapping ones and widen it through the
		/// ref argument. The loop's upper bound is re-read on every step, so a wider right edge is
		/// covered in the same pass. A lower first column or a taller row range needs another pass,
		/// so passes repeat until one leaves the span unchanged.
		/// </summary>
		private void Add(CellRangeSpan mergedCells) {
			CellRangeSpan mc;
			do {
				mc = mergedCells;
				for (int i = mergedCells.FirstColumn; i <= mergedCells.LastColumn; i++) {
					RangeBucket columnList;
					if (!TryGetMergedCells(i, out columnList)) {
						columnList = new RangeBucket();
						RangesByRow.Add(i, columnList);
					}

					columnList.AddSpan(ref mergedCells);
				}
			} while (mc != mergedCells);
		}

		internal TXlsCellRange GetRange(int row, int column) {
			RangeBucket mergedCells;
			// A column with no merges yields a one-cell range at the requested position.
			if (!TryGetMergedCells(column, out mergedCells)) return new TXlsCellRange(row, column, row, column);
			return mergedCells.FindRange(row, column);
		}
 }
}
namespace App.Spreadsheets {
 
 internal class RangeBucket {
		private List<CellRangeSpan> list;

		internal RangeBucket() {
			list = new List<CellRangeSpan>();
		}

		/// <summary>
		/// The list is kept sorted by FirstRow with no two spans overlapping in rows, so each
		/// FirstRow appears once. On return newMc holds the span as merged with every overlapping
		/// entry, which lets the caller spread the wider span to other columns.
		/// </summary>
		internal void AddSpan(ref CellRangeSpan newMc) {
			if (list.Count == 0) {
				list.Add(newMc);
				return;
			}

			int index = -1;
			// An exact match means a span with the same FirstRow exists, and that span overlaps
			// newMc. It is merged, so index (still -1) is never used for an insert.
			int position = list.BinarySearch(newMc);
			if (position < 0) {
				index = ~position;
				// The scan starts one entry before the insertion point, because the preceding span
				// may reach down into newMc's rows.
				position = index - 1;
				if (position < 0) position = 0;
			}

			int firstIndex = -1;

			int i = position;
			while (i < list.Count) {
				CellRangeSpan mergedCells = list[i];

				if (mergedCells.FirstRow <= newMc.LastRow && mergedCells.LastRow >= newMc.FirstRow) {
					newMc.FirstRow = Math.Min(mergedCells.FirstRow, newMc.FirstRow);
					newMc.LastRow = Math.Max(mergedCells.LastRow, newMc.LastRow);
					newMc.FirstColumn = Math.Min(mergedCells.FirstColumn, newMc.FirstColumn);
					newMc.LastColumn = Math.Max(mergedCells.LastColumn, newMc.LastColumn);

					if (firstIndex < 0) firstIndex = i;
					// All overlapping spans collapse into the first one found, and later ones are
					// removed. i is not advanced after a removal because the next entry moves into
					// slot i.
					list[firstIndex] = newMc;
					if (firstIndex == i) i++; else list.RemoveAt(i);
				} else {
					// Only the predecessor may fail to overlap and still be skipped. Any later
					// non-overlapping span starts below newMc, so the scan can stop there.
					if (i == position) i++;
					else {
						if (firstIndex < 0) list.Insert(index, newMc);
						return;
					}
				}
			}

			if (firstIndex < 0) list.Insert(index, newMc);
		}

		internal TXlsCellRange FindRange(int row, int column) {
			CellRangeSpan tmp = new CellRangeSpan (row, 1, row, 1);
			int position = list.BinarySearch(tmp);
			if (position < 0) {
				// When the row is not a FirstRow, the candidate is the last span starting above
				// it. Index 0 is used if none does, and checking position + 1 as well covers that
				// clamped case.
				position = ~position - 1;
				if (position < 0) position = 0;
			}

			for (int i = position; i <= position + 1; i++) {
				TXlsCellRange mc = TryGetMergedRangeAt(row, i);
				if (mc != null) return mc;
			}
			return new TXlsCellRange(row, column, row, column);
		}

		private TXlsCellRange TryGetMergedRangeAt(int row, int index) {
			if (index >= list.Count) return null;
			CellRangeSpan mc = list[index];
			if (mc.FirstRow <= row && mc.LastRow >= row) return new TXlsCellRange(mc.FirstRow, mc.FirstColumn, mc.LastRow, mc.LastColumn);
			return null;
		}
 }
}
namespace App.Spreadsheets  {
 
 internal struct CellRangeSpan: IComparable {
		internal int FirstRow;
		internal int LastRow;
		internal int FirstColumn;
		internal int LastColumn;

		public CellRangeSpan(int startRow, int startColumn, int endRow, int endColumn) {
			FirstRow = startRow;
			FirstColumn = startColumn;
			LastRow = endRow;
			LastColumn = endColumn;
		}

		/// <summary>
		/// Ordering uses FirstRow only, while Equals compares all four fields, so CompareTo
		/// returning 0 does not mean the spans are equal. BinarySearch relies on this ordering, and
		/// the merge loop's != relies on Equals.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is CellRangeSpan))return -1;
			CellRangeSpan other = (CellRangeSpan) obj;
			
			return FirstRow.CompareTo(other.FirstRow);
		}

		public override bool Equals(object obj) {
			if (!(obj is CellRangeSpan))return false;
			CellRangeSpan other = (CellRangeSpan) obj;
			
			return FirstRow == other.FirstRow && LastRow == other.LastRow && FirstColumn == other.FirstColumn && LastColumn == other.LastColumn;
		}

		public override int GetHashCode() {
			return HashCombiner.CombineHashes(new int[] { FirstRow, FirstColumn, LastRow, LastColumn });
		}

		public static bool operator ==(CellRangeSpan r1, CellRangeSpan r2) {
			return r1.Equals(r2);
		}

		public static bool operator !=(CellRangeSpan r1, CellRangeSpan r2) {
			return !r1.Equals(r2);
		}
 }
}
namespace App.Spreadsheets {
 
 internal class ImageSettings: ICloneable {
		internal float Scale;
		internal SmoothingMode Smoothing;
		internal InterpolationMode Interpolation;
		internal bool UseTransparency;
		internal TImageNaming Naming;
		internal Color Background;

		internal ImageSettings() {
			Background = ColorFactory.Empty;
		}

		/// <summary>
		/// Copies field by field, so a field added to the class must be copied here too.
		/// </summary>
		public object Clone() {
			ImageSettings result = new ImageSettings();
			result.Scale = Scale;
			result.Smoothing = Smoothing;
			result.Interpolation = Interpolation;
			result.UseTransparency = UseTransparency;
			result.Naming = Naming;
			result.Background = Background;

			return result;
		}
 }
}
namespace App.Spreadsheets {
 internal class ImageSettingsEntry {
	internal ImageSettings Settings;
	internal THtmlImageFormat Format;

	internal ImageSettingsEntry(ImageSettings image, THtmlImageFormat sourceImageFormat) {
		this.Settings = image;
		this.Format = sourceImageFormat;
	}
}
}
namespace FlexCel.Render {
public class TGeneratedFiles {
	private List<string> htmlFiles;
	private List<string> imageFiles;
	private List<string> cssFiles;

	internal TGeneratedFiles() {
		this.Clear();
	}

	/// <summary>
	/// Returns the list of html files generated by THtmlWriter.
	/// </summary>
	public string[] GetHtmlFiles() {
		return htmlFiles.ToArray();
	}

	/// <summary>
	/// Returns the list of image files generated by THtmlWriter.
	/// </summary>
	public string[] GetImageFiles() {
		return imageFiles.ToArray();
	}

	/// <summary>
	/// Returns the list of css files generated by THtmlWriter.
	/// </summary>
	public string[] GetCssFiles() {
		return cssFiles.ToArray();
	}
	/// <summary>
	/// Clears the list of files.
	/// </summary>
	public void Clear() {
		htmlFiles = new List<string>();
		imageFiles = new List<string>();
		cssFiles = new List<string>(1);
	}

	internal void AddHtml(string fileName) {
		htmlFiles.Add(fileName);
	}

	internal void AddImage(string fileName) {
		imageFiles.Add(fileName);
	}

	internal void AddCss(string fileName) {
		cssFiles.Add(fileName);
	}

	/// <summary>
	/// A FileKind not listed here is silently ignored.
	/// </summary>
	internal void Add(string fileName, FileKind fileType) {
		switch (fileType) {
			case FileKind.html:
				AddHtml(fileName);
				break;
			case FileKind.css:
				AddCss(fileName);
				break;
			case FileKind.image:
				AddImage(fileName);
				break;
		}
	}
}
}
namespace App.Spreadsheets {
 
internal class DisposableImage: IDisposable {
	private bool saveOnFinish;
	internal Image Image;

	internal DisposableImage(Image image, bool saveOnFinish) {
		this.Image = image;
		this.saveOnFinish = saveOnFinish;
	}

	/// <summary>
	/// The image is disposed only when saveOnFinish is true. Otherwise the reference is just
	/// dropped and whoever supplied the image still owns it.
	/// </summary>
	public void Dispose() {
		if (saveOnFinish && Image != null) Image.Dispose();
		Image = null;
		GC.SuppressFinalize(this);
	}
}
}
namespace App.Spreadsheets {
 
internal abstract class FileSaver {
	/// <summary>
	/// Data is written only after the stream opens, so the flag marks that the target was opened.
	/// From then on any IOException is rethrown.
	/// </summary>
	internal void Save(bool cannotCreateException, bool mustTryWrite, string path) {
		bool wroteAtLeastOneByte = false;
		try {

			// Without mustTryWrite, CreateNew makes opening fail when the file already exists.
			FileMode mode = FileMode.CreateNew;
			if (mustTryWrite) mode = FileMode.Create;

			using (FileStream fs = new FileStream(path, mode, FileAccess.Write, FileShare.None)) 
			{
				wroteAtLeastOneByte = true;
				WriteToStream(fs);
			}
		} catch (IOException e) {
			// The error is swallowed only when every check passes: both flags are set, nothing was
			// opened, unmanaged-code permission is available, and the error is a sharing
			// violation. In that case it is only traced and the file is left unwritten.
			if (!cannotCreateException) throw;
			if (!mustTryWrite) throw;
			if (wroteAtLeastOneByte) throw;
			if (!SystemUtils.CanDemandUnmanagedCode()) throw;

			if (IsNotSharingViolation(e)) throw;

			if (FlexCelTrace.Enabled) FlexCelTrace.Write(new THtmlSaveSharingViolationError(e.Message, path));
		}
	}

	protected abstract void WriteToStream(FileStream fs);

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static bool IsNotSharingViolation(IOException ex) {
		// If reading the HRESULT throws a SecurityException, hr stays 0, the error counts as not a
		// sharing violation, and Save rethrows it.
		int hr = 0;
		try 
		{
			hr = Marshal.GetHRForException(ex);
		}
		catch (SecurityException) {}

		if (hr != unchecked((int)0x80070020)) return true;

		return false;
	}
}
}
namespace App.Spreadsheets {
 
internal class ImageFileSaver: FileSaver{
	private Image graphicToSave;
	private THtmlImageFormat imageFormat;


	internal ImageFileSaver(Image graphic, THtmlImageFormat imageFormat) {
		this.graphicToSave = graphic;
		this.imageFormat = imageFormat;
	}

	protected override void WriteToStream(FileStream fs) {
		graphicToSave.Save(fs, HtmlHelpers.GetImageFormat(imageFormat));
	}
}
}

namespace FlexCel.Pdf {
/// <summary>
/// Defines the parameters used to sign a document.
/// </summary>
public class TPdfSignature
{
	private string _name;
	private string _reason;
	private string _location;
	private string _contactInfo;
	private DateTime _signDate;
	private TPdfAllowedChanges _allowedChanges;

	private TPdfSignerFactory _signerFactory;

	/// <summary>
	/// Creates a new signature, to be applied to a document.
	/// </summary>
	/// <param name="aSignerFactory">Factory used to create the class that does the signing.</param>
	/// <param name="aName">Name of the person signing the document.</param>
	/// <param name="aReason">Reason for signing. This is shown by the viewer application, for example Adobe Reader.</param>
	/// <param name="aLocation">Location where the document is signed.</param>
	/// <param name="aContactInfo">Contact information of the person signing the document.</param>
	public TPdfSignature(TPdfSignerFactory aSignerFactory, string aName, string aReason, string aLocation, string aContactInfo)
	{
		_signerFactory = aSignerFactory;
		this.Name = aName;
		this._reason = aReason;
		this._location = aLocation;
		this._contactInfo = aContactInfo;
		this._signDate = DateTime.MinValue;
		this._allowedChanges = TPdfAllowedChanges.FillingForms_PageTemplates_Signing;
	}

	/// <summary>
	/// The factory used to produce the object that will do the signing.
	/// </summary>
	public TPdfSignerFactory SignerFactory
	{
		get
		{
			return _signerFactory;
		}
		set
		{
			_signerFactory = value;
		}
	}

	/// <summary>
	/// Name of the person signing the document.
	/// </summary>
	public string Name
	{
		get
		{
			return _name;
		}
		set
		{
			// Null, empty names and names containing a dot are all rejected.
			if (value == null || value.Length == 0) PdfMessages.ThrowException(PdfErr.CanNotBeBlank, string.Empty);
			if (value.IndexOf(".") >= 0) PdfMessages.ThrowException(PdfErr.CanNotBeBlank, value);
			_name = value;
		}
	}

	/// <summary>
	/// Reason for signing. This is shown by the viewer application, for example Adobe Reader.
	/// </summary>
	public string Reason
	{
		get
		{
			return _reason;
		}
		set
		{
			_reason = value;
		}
	}

	/// <summary>
	/// Location where the document is signed.
	/// </summary>
	public string Location
	{
		get
		{
			return _location;
		}
		set
		{
			_location = value;
		}
	}

	/// <summary>
	/// Contact information of the person signing the document.
	/// </summary>
	public string ContactInfo
	{
		get
		{
			return _contactInfo;
		}
		set
		{
			_contactInfo = value;
		}
	}

	/// <summary>
	/// The date the document has been signed.
	/// </summary>
	public DateTime SignDate
	{
		get
		{
			return _signDate;
		}
		set
		{
			_signDate = value;
		}
	}

	/// <summary>
	/// Defines how the signature will affect user modifications to this document.
	/// </summary>
	public TPdfAllowedChanges AllowedChanges
	{
		get
		{
			return _allowedChanges;
		}
		set
		{
			// Values outside the defined enum members are rejected here. GetPermissionLevel still
			// maps any unknown value to 1.
			if (!Enum.IsDefined(typeof(TPdfAllowedChanges), value))
				 PdfMessages.ThrowException(PdfErr.InvalidEnumValue, (int)value);
			_allowedChanges = value;
		}
	}

	/// <summary>
	/// None maps to 1, form filling with page templates and signing to 2, and the same plus
	/// annotations to 3.
	/// </summary>
	internal int GetPermissionLevel()
	{
		switch (_allowedChanges)
		{
			case TPdfAllowedChanges.None:
				return 1;
			case TPdfAllowedChanges.FillingForms_PageTemplates_Signing:
				return 2;
			case TPdfAllowedChanges.FillingForms_PageTemplates_Signing_Annotations:
				return 3;
			default:
				return 1;
		}
	}
}

/// <summary>
/// Defines the parameters used to sign a document, and a digital signature (or image) to show in the PDF document.
/// </summary>
public class TPdfVisibleSignature: TPdfSignature
{
	private int _page;
	private RectangleF _rect;
	private byte[] _imageData;

	/// <summary>
	/// Creates a new signature, to be applied to a document and a visible image to show a visible ink based signature.
	/// </summary>
	/// <param name="aSignerFactory">Factory used to create the class that does the signing.</param>
	/// <param name="aName">Name of the person signing the document.</param>
	/// <param name="aReason">Reason for signing. This is shown by the viewer application, for example Adobe Reader.</param>
	/// <param name="aLocation">Location where the document is signed.</param>
	/// <param name="aContactInfo">Contact information of the person signing the document.</param>
	/// <param name="aPage">Page where the signature will be shown. Page 1 is the first page.</param>
	/// <param name="aRect">Position where the signature will be placed on the page.</param> 
	/// <param name="aImageData">BGR raw data with the image ink signature.</param> 
	public TPdfVisibleSignature(TPdfSignerFactory aSignerFactory, string aName, string aReason, string aLocation, string aContactInfo, int aPage, RectangleF aRect, byte[] aImageData):
		base(aSignerFactory, aName, aReason, aLocation, aContactInfo)
	{
		this._page = aPage;
		this._rect = aRect;
		this._imageData = aImageData;
	}

	/// <summary>
	/// Page where the signature will be shown. Page 1 is the first page.
	/// </summary>
	public int Page
	{
		get
		{
			return _page;
		}
		set
		{
			_page = value;
		}
	}

	/// <summary>
	/// Position where the signature will be placed on the page.
	/// </summary>
	public RectangleF Rect
	{
		get
		{
			return _rect;
		}
		set
		{
			_rect = value;
		}
	}

	/// <summary>
	/// BGR (not RGB) raw data stream with the image ink signature.
	/// </summary>
	public byte[] ImageData
	{
		get
		{
			return _imageData;
		}
		set
		{
			_imageData = value;
		}
	}
}
}
namespace FlexCel.Pdf {
	/// <summary>
	/// Defines the interface to implement a digital signer.
	/// You can implement this class to use a custom signature algorithm to sign a document.
	/// </summary>
	public abstract class TPdfSigner: IDisposable
	{
		/// <summary>
		/// This is called to add the bytes that will be digitaly signed.
		/// </summary>
		/// <param name="buffer">The buffer that contains the data to be signed.</param>
		/// <param name="offset">Offset to the buffer.</param>
		/// <param name="count">Number of bytes in the buffer to be signed.</param>
		public abstract void Write(Byte[] buffer, int offset, int count);

		/// <summary>
		/// Called after all the data is written with <see cref="Write"/> to create the digital signature.
		/// </summary>
		public abstract Byte[] GetSignature();

		/// <summary>
		/// Returns the aproximate length of the signature (in bytes). A good implementation is to return the
		/// Signature length in a signature created with test data.
		/// </summary>
		public abstract int EstimateLength();

		/// <summary>Releases all resources used by this object</summary>
		public void Dispose()
		{
			Dispose(true);

			// Take yourself off the Finalization queue 
			//--> to prevent finalization code for this object from executing a second time.
			GC.SuppressFinalize(this);
		}

		/// <summary>Cleans up any resources being used.</summary>
		/// <param name="disposing">true if being called from <see cref="Dispose()"/>.</param>
		protected virtual void Dispose(bool disposing)
		{}

		~TPdfSigner()
		{
			// Simply call Dispose(false).
			Dispose(false);
		}
	}
}
namespace FlexCel.Pdf {
	/// <summary>
	/// Defines the interface to implement a signer factory. 
	/// Users should derive from this class to create an instance of a custom signature algorithm or store.
	/// </summary>
	public abstract class TPdfSignerFactory
	{
		/// <summary>
		/// Called to create the signer. This instance will be then used to sign the document.
		/// </summary>
		public abstract TPdfSigner CreateSigner();
	}
}
namespace FlexCel.Pdf {
/// <summary>
/// Defines a class that uses an instance of <see cref="System.Security.Cryptography.Pkcs.CmsSigner"/> to sign documents.
/// </summary>
public class TBuiltInSignerFactory: TPdfSignerFactory
{
	private System.Security.Cryptography.Pkcs.CmsSigner cmsSigner;

	/// <summary>
	/// Creates a new instance of TBuiltInSignerFactory.
	/// </summary>
	/// <param name="aSigner">An instance of a signer to use to sign the PDF documents.
	///</param>
	public TBuiltInSignerFactory(System.Security.Cryptography.Pkcs.CmsSigner aSigner)
	{
		cmsSigner = aSigner;
	}

	/// <summary>
	/// Creates a signer to be used with this document.
	/// </summary>
	/// <returns>The signer that will be used to sign the PDF documents.</returns>
	public override TPdfSigner CreateSigner()
	{
		return new Formatting.BuiltInSigner(cmsSigner);
	}
}
}
namespace Formatting {
	using System.Security.Cryptography.Pkcs;
	using System.Security.Cryptography.X509Certificates;
	using FlexCel.Core;
	using FlexCel.Pdf;


/// <summary>
/// Collects every byte handed to Write in memory and signs the whole buffer at once in
/// GetSignature, so memory use grows with the size of the signed data.
/// </summary>
internal class BuiltInSigner: TPdfSigner 
{
	private MemoryStream signature = new MemoryStream();
	private CmsSigner signer;

	internal BuiltInSigner(CmsSigner aCmsSigner)
	{
		signer = aCmsSigner;
	}
 
	public override void Write(Byte[] aBuffer, int aOffset, int aCount)
	{
		signature.Write(aBuffer, aOffset, aCount);
	}
 
	/// <summary>
	/// The buffer is closed and set to null here, so GetSignature can run only once per signer, and
	/// Write after it fails on the null stream.
	/// </summary>
	public override byte[] GetSignature()
	{
		ContentInfo contentInfo = new ContentInfo(signature.ToArray());
		signature.Close();
		signature = null;
		// The second argument marks the signature as detached, so the encoded result holds the
		// signature but not the signed bytes themselves.
		SignedCms signedCms = new SignedCms(contentInfo, true);
		// Passing true computes the signature silently, without prompting for a certificate.
		signedCms.ComputeSignature(signer, true);

		return signedCms.Encode();
	}

	public override int EstimateLength()
	{
		// The signature is detached, so its size barely depends on the data signed, and signing
		// three dummy bytes gives a usable estimate of the real length.
		byte[] testData = new byte[] { 1, 2, 3 };
		SignedCms signedCms = new SignedCms(new ContentInfo(testData), true);
		signedCms.ComputeSignature(signer, true);
		return signedCms.Encode().Length;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing && signature != null)
		{
			signature.Close();
			signature = null;
		}
	}
}
}
