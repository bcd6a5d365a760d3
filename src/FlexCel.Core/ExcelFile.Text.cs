using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using XlsRecords;

namespace FlexCel.Core
{
	/// <summary>How a column of a text file is imported.</summary>
	public enum ColumnImportType
	{
		/// <summary>Numbers, dates and booleans are converted, the rest stays text.</summary>
		General = 0,
		/// <summary>Always text.</summary>
		Text = 1,
		/// <summary>The column is not imported.</summary>
		Skip = 2
	}

	/// <summary>A cell read in virtual mode.</summary>
	public class CellValue
	{
		/// <summary>
		/// A plain holder: the constructor stores the values as given, with no range check.
		/// </summary>
		public CellValue(int aSheet, int aRow, int aCol, object aValue, int aXF)
		{
			Sheet = aSheet;
			Row = aRow;
			Col = aCol;
			Value = aValue;
			XF = aXF;
		}

		public int Sheet { get; set; }
		public int Row { get; set; }
		public int Col { get; set; }
		public object Value { get; set; }
		public int XF { get; set; }
	}

	/// <summary>Arguments of ExcelFile.VirtualCellRead. Set NextSheet to null to stop reading.</summary>
	public class VirtualCellReadEventArgs : EventArgs
	{
		public VirtualCellReadEventArgs(CellValue aCell, string aNextSheet, string[] aSheetNames)
		{
			Cell = aCell;
			NextSheet = aNextSheet;
			SheetNames = aSheetNames;
		}

		public CellValue Cell { get; private set; }
		public string NextSheet { get; set; }
		public string[] SheetNames { get; private set; }
	}

	/// <summary>Arguments of ExcelFile.VirtualCellStartReading: set NextSheet to the sheet to read, null reads nothing.</summary>
	public class VirtualCellStartReadingEventArgs : EventArgs
	{
		public VirtualCellStartReadingEventArgs(ExcelFile aWorkbook)
		{
			Workbook = aWorkbook;
		}

		public ExcelFile Workbook { get; private set; }
		public string NextSheet { get; set; }
	}

	public abstract partial class ExcelFile
	{
		#region Virtual mode
		public event EventHandler<VirtualCellReadEventArgs> VirtualCellRead;
		public event EventHandler<VirtualCellStartReadingEventArgs> VirtualCellStartReading;

		/// <summary>
		/// Does nothing when no handler is attached; the sender is whatever the reader passes, not
		/// always this workbook.
		/// </summary>
		internal void OnVirtualCellRead(object sender, VirtualCellReadEventArgs e)
		{
			if (VirtualCellRead != null) VirtualCellRead(sender, e);
		}

		internal void OnVirtualCellStartReading(object sender, VirtualCellStartReadingEventArgs e)
		{
			if (VirtualCellStartReading != null) VirtualCellStartReading(sender, e);
		}
		#endregion

		#region Strings
		/// <summary>The cell as Excel shows it, with its number format applied.</summary>
		public TRichString GetStringFromCell(int row, int col)
		{
			// GetCellValue fills XF; if it stays negative, the cell has no format of its own and
			// the default format is used.
			int XF = -1;
			object value = GetCellValue(ActiveSheet, row, col, ref XF);
			// FormatValue may set a color, but only the text is returned.
			Color color = Color.Empty;
			return TFlxNumberFormat.FormatValue(value, GetFormat(XF < 0 ? DefaultFormatId : XF).Format, ref color, this);
		}

		public object ConvertString(TRichString value, ref int XF)
		{
			// An empty list is not the same as null: formulas that call no function become
			// formulas, while any call to a function is rejected.
			return ConvertString(value, ref XF, new string[0]);
		}

		/// <summary>
		/// Converts text as Excel does when it is typed in a cell: numbers, percentages, booleans and dates become values (XF gets a
		/// date format for dates, a percent format for percentages), "=..." becomes a formula when allowedFormulaFunctions isn't null and holds every function it calls, the rest stays text.
		/// </summary>
		public object ConvertString(TRichString value, ref int XF, string[] allowedFormulaFunctions)
		{
			// Null and empty input both give null, so an empty cell is written, not an empty
			// string.
			string s = value == null ? null : value.Value;
			if (string.IsNullOrEmpty(s)) return null;
			// The formula test runs before trimming, so " =A1" with a leading space is never a
			// formula. "=" alone stays text.
			if (s.Length > 1 && s[0] == '=' && allowedFormulaFunctions != null && OnlyAllowedFunctions(s, allowedFormulaFunctions)) return new TFormula(s);
			string t = s.Trim();
			// Booleans are tested before numbers, so "true" in any case gives a boolean.
			if (string.Equals(t, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
			if (string.Equals(t, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
			double d;
			// Parsed in the current culture with thousands separators allowed, so "1,234.5" gives
			// 1234.5 under en-US.
			if (double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d)) return d;
			// "12.5%" gives 0.125, and the cell's format becomes "0%".
			if (t.EndsWith("%") && double.TryParse(t.Substring(0, t.Length - 1), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d))
			{
				XF = FormatWith(XF, "0%");
				return d / 100;
			}
			DateTimeFormatInfo dfi = CultureInfo.CurrentCulture.DateTimeFormat;
			DateTime dt;
			// A date needs a date separator, or '-', after the first char, or a time separator.
			// Without one, nothing is parsed as a date, so "-5" never gets this far as a date.
			bool hasDate = t.IndexOf(dfi.DateSeparator, StringComparison.Ordinal) > 0 || t.IndexOf('-') > 0;
			bool hasTime = t.IndexOf(dfi.TimeSeparator, StringComparison.Ordinal) > 0;
			// NoCurrentDateDefault keeps a time alone off today's date.
			if ((hasDate || hasTime) && DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out dt))
			{
				// Excel number formats use lowercase m for month, so the culture's M is lowered.
				string dateFormat = dfi.ShortDatePattern.Replace('M', 'm');
				XF = FormatWith(XF, hasDate && hasTime ? dateFormat + " hh:mm" : hasDate ? dateFormat : "hh:mm");
				return FlxDateTime.ToOADate(dt, OptionsDates1904);
			}
			// Returns the untrimmed text, so spaces are kept when nothing matched.
			return s;
		}

		/// <summary>
		/// True when every name written right before '(' is in allowed (case-insensitive).
		/// "=SUM(A1)+max(B1)" needs both SUM and MAX listed. A '(' with no name before it, as in
		/// "=(A1+1)", passes.
		/// </summary>
		private static bool OnlyAllowedFunctions(string formula, string[] allowed)
		{
			char quote = '\0';
			int start = -1;
			// Starts at 1 to skip the leading '='.
			for (int i = 1; i < formula.Length; i++)
			{
				char c = formula[i];
				// Text inside double or single quotes is skipped, so "=\"SUM(\"" calls no
				// function.
				if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
				// A quote also ends any name being read, so the quoted part is never joined to it.
				if (c == '"' || c == '\'') { quote = c; start = -1; continue; }
				// Letters, digits, '_' and '.' build a name; start keeps its first index.
				if (char.IsLetterOrDigit(c) || c == '_' || c == '.') { if (start < 0) start = i; continue; }
				if (c == '(' && start >= 0)
				{
					string name = formula.Substring(start, i - start);
					bool found = false;
					foreach (string a in allowed) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
					if (!found) return false;
				}
				// Any other char ends the name, so "SUM (" with a space is not checked as a call.
				start = -1;
			}
			return true;
		}

		/// <summary>
		/// Keeps everything of the cell's format (or the default one when XF &lt; 0), changes only
		/// the number format, and returns the index AddFormat gives for it.
		/// </summary>
		private int FormatWith(int XF, string format)
		{
			TFlxFormat fmt = GetFormat(XF < 0 ? DefaultFormatId : XF);
			fmt.Format = format;
			return AddFormat(fmt);
		}

		public void SetCellFromString(int row, int col, string value)
		{
			SetCellFromString(row, col, value, new string[0]);
		}

		public void SetCellFromString(int row, int col, string value, string[] allowedFormulaFunctions)
		{
			int XF = -1;
			// The value read is discarded. The call only fetches the cell's XF, so the new value
			// keeps the cell's format.
			GetCellValue(ActiveSheet, row, col, ref XF);
			object v = ConvertString(new TRichString(value), ref XF, allowedFormulaFunctions);
			SetCellValue(ActiveSheet, row, col, v, XF);
		}
		#endregion

		#region Find and replace
		/// <summary>The value of the index-th cell written in row (1 based), XF gets its format.</summary>
		public object GetCellValueIndexed(int row, int index, ref int XF)
		{
			return GetCellValue(ActiveSheet, row, ColFromIndex(row, index), ref XF);
		}

		/// <summary>
		/// The first cell after start (null: from the start of range) holding value, row by row or column by column; null when there is none.
		/// </summary>
		public TCellAddress Find(object value, TXlsCellRange range, TCellAddress start, bool byRows, bool caseInsensitive, bool searchInFormulas, bool wholeCellContents)
		{
			AddressCellMatcher finder = new AddressCellMatcher(OptionsDates1904, value, caseInsensitive, searchInFormulas, wholeCellContents);
			// CellFinder takes the opposite flag of byRows.
			CellFinder.Find(this, range, start, !byRows, finder);
			return finder.LastAddress;
		}

		/// <summary>Replaces oldValue with newValue in the cells of range (all the sheet when null), and returns how many cells changed.</summary>
		public int Replace(object oldValue, object newValue, TXlsCellRange range, bool caseInsensitive, bool searchInFormulas, bool wholeCellContents)
		{
			ReplaceCellMatcher finder = new ReplaceCellMatcher(OptionsDates1904, oldValue, newValue, caseInsensitive, searchInFormulas, wholeCellContents);
			// Always searches the whole range from its start, with the same flag Find passes when
			// byRows is true.
			CellFinder.Find(this, range, null, false, finder);
			return finder.ReplacementCount;
		}
		#endregion

		#region Text files
		/// <summary>Reads delimited text (csv and the like) into the active sheet, starting at firstRow, firstCol.</summary>
		public void Import(TextReader reader, int firstRow, int firstCol, char delimiter, ColumnImportType[] columnFormats)
		{
			// The quote char for delimited import is always '"'.
			DelimitedText.ImportDelimited(reader, this, delimiter, '"', firstRow, firstCol, columnFormats, null);
		}

		/// <summary>Reads text with fixed width columns into the active sheet.</summary>
		public void Import(TextReader reader, int firstRow, int firstCol, int[] columnWidths, ColumnImportType[] columnFormats)
		{
			FixedWidthText.ImportFixedWidth(reader, this, columnWidths, firstRow, firstCol, columnFormats, null);
		}

		/// <summary>Writes range of the active sheet (all of it when null) as delimited text, the cells as Excel shows them.</summary>
		public void Export(TextWriter writer, TXlsCellRange range, char delimiter, bool exportHiddenRowsOrColumns)
		{
			DelimitedText.Write(writer, this, delimiter, range, exportHiddenRowsOrColumns);
		}

		/// <summary>Writes range as fixed width text: columns of fixedColumnWidths characters, or of the column widths (in characters of the first column) when null.</summary>
		public void Export(TextWriter writer, TXlsCellRange range, int[] fixedColumnWidths, int charsInFirstColumn, bool exportHiddenRowsOrColumns, bool formatted)
		{
			FixedWidthText.Write(writer, this, range, fixedColumnWidths, charsInFirstColumn, exportHiddenRowsOrColumns, formatted);
		}
		#endregion
	}
}

namespace XlsRecords
{
	/// <summary>Reads a text file char by char or line by line.</summary>
	internal class TextTokenReader
	{
		private System.IO.TextReader reader;

		internal TextTokenReader(System.IO.TextReader aReader)
		{
			reader = aReader;
		}

		/// <summary>
		/// Returns -1 at the end of the text, as TextReader.Read does.
		/// </summary>
		internal int Read()
		{
			return reader.Read();
		}

		/// <summary>
		/// Returns null at the end of the text.
		/// </summary>
		internal string ReadLine()
		{
			return reader.ReadLine();
		}
	}
}
