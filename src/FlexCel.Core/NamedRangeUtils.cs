using System;
using System.Globalization;
using System.Text;
using Support;

namespace FlexCel.Core
{
	#region TCellAddress

	/// <summary>
	/// Holds a reference to a cell. The Address can be absolute or relative.
	/// </summary>
	public class TCellAddress
	{
		private int fRow;
		private int fCol;
		private bool fRowAbsolute;
		private bool fColAbsolute;
		private string fSheet;

		#region Constructor
		/// <summary>
		/// Creates a default <see cref="TCellAddress"/> pointing to A1.
		/// </summary>
		public TCellAddress()
		{
			fCol = 1;
			fRow = 1;
			fSheet = string.Empty;
		}

		/// <summary>
		/// Creates a <see cref="TCellAddress"/> pointing to a cell.
		/// </summary>
		/// <param name="aRow">Row of the reference. Between 1 and <see cref="FlxConsts.Max_Rows"/> + 1.</param>
		/// <param name="aCol">Col of the reference. Between 1 and <see cref="FlxConsts.Max_Columns"/> + 1.</param>
		public TCellAddress(int aRow, int aCol)
		{
			fRow = aRow;
			fCol = aCol;
			fSheet = string.Empty;
		}

		/// <summary>
		/// Creates a <see cref="TCellAddress"/> pointing to a cell.
		/// </summary>
		/// <param name="aRow">Row of the reference. Between 1 and <see cref="FlxConsts.Max_Rows"/> + 1.</param>
		/// <param name="aCol">Col of the reference. Between 1 and <see cref="FlxConsts.Max_Columns"/> + 1.</param>
		/// <param name="aRowAbsolute">True for absolute row, false for relative.</param>
		/// <param name="aColAbsolute">True for absolute column, false for relative.</param>
		public TCellAddress(int aRow, int aCol, bool aRowAbsolute, bool aColAbsolute)
		{
			fRow = aRow;
			fCol = aCol;
			fRowAbsolute = aRowAbsolute;
			fColAbsolute = aColAbsolute;
			fSheet = string.Empty;
		}

		/// <summary>
		/// Creates a <see cref="TCellAddress"/> pointing to a cell.
		/// </summary>
		/// <param name="aSheet">The sheet where the cell lies. Only needed for names.</param>
		/// <param name="aRow">Row of the reference. Between 1 and <see cref="FlxConsts.Max_Rows"/> + 1.</param>
		/// <param name="aCol">Col of the reference. Between 1 and <see cref="FlxConsts.Max_Columns"/> + 1.</param>
		/// <param name="aRowAbsolute">True for absolute row, false for relative.</param>
		/// <param name="aColAbsolute">True for absolute column, false for relative.</param>
		public TCellAddress(string aSheet, int aRow, int aCol, bool aRowAbsolute, bool aColAbsolute)
		{
			fRow = aRow;
			fCol = aCol;
			fRowAbsolute = aRowAbsolute;
			fColAbsolute = aColAbsolute;
			if (aSheet == null) fSheet = string.Empty;
			else fSheet = aSheet;
		}

		/// <summary>
		/// Creates a <see cref="TCellAddress"/> pointing to a cell.
		/// </summary>
		/// <param name="aCellRef">A string as "A1" or "$A$2"</param>
		public TCellAddress(string aCellRef)
		{
			CellRef = aCellRef;
		}

		/// <summary>
		/// Clones this object.
		/// </summary>
		/// <returns>A copy of this <see cref="TCellAddress"/>.</returns>
		public TCellAddress Clone()
		{
			return (TCellAddress)this.MemberwiseClone();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Sheet name for external references.
		/// </summary>
		public string Sheet {get {return fSheet;} set	{fSheet = value;}	}

		/// <summary>
		/// Row of the reference. Between 1 and <see cref="FlxConsts.Max_Rows"/> + 1.
		/// </summary>
		public int Row
		{
			get {return fRow;}
			set
			{
				if ((value < 1) || (value > FlxConsts.Max_Rows + 1)) FlxMessages.ThrowException(FlxErr.ErrInvalidRow, value);
				fRow = value;
			}
		}

		/// <summary>
		/// Column of the reference. Between 1 and <see cref="FlxConsts.Max_Columns"/> + 1.
		/// </summary>
		public int Col
		{
			get {return fCol;}
			set
			{
				if ((value < 1) || (value > FlxConsts.Max_Columns + 1)) FlxMessages.ThrowException(FlxErr.ErrInvalidColumn, value);
				fCol = value;
			}
		}

		/// <summary>
		/// True if the row is absolute. False if it is relative.
		/// </summary>
		public bool RowAbsolute { get { return fRowAbsolute; } set { fRowAbsolute = value; } }

		/// <summary>
		/// True if the column is absolute. False if it is relative.
		/// </summary>
		public bool ColAbsolute { get { return fColAbsolute; } set { fColAbsolute = value; } }

		/// <summary>
		/// Quotes the sheet if needed.
		/// </summary>
		/// <param name="SheetName">Sheet name to quotes.</param>
		/// <returns>A string with quotes if needed.</returns>
		public static string QuoteSheet(string SheetName)
		{
			bool needQuotesInsideSquare = false;
			bool inBrackets = false;
			bool closebrackets = false;
			for (int i = 0; i < SheetName.Length; i++)
			{
				char c = SheetName[i];

				bool alphaChar = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '_' || c == '\\'; //These are valid on first position. But we don't know if the file is saved from right to left, so we need to check them on all places.
				if (!alphaChar)
				{
					if (i == 0)
					{
						if (c != '[')
						{
							needQuotesInsideSquare = true;
							break;
						}
						inBrackets = true;
						continue;
					}
					bool numChar = c >= '0' && c <= '9';
					if (numChar) continue;

					bool otherChars = (c == '?' || c == '.');
					if (otherChars) continue;

					if (inBrackets && !closebrackets && c == ']')
					{
						closebrackets = true;
						continue;
					}

					needQuotesInsideSquare = true;
					break;
				}
			}

			if (inBrackets && !closebrackets) needQuotesInsideSquare = true; //No close brackets...
			if (!needQuotesInsideSquare) return SheetName;

			char quote = TFormulaMessages.TokenChar(TFormulaToken.fmSingleQuote);
			string quoteString = quote.ToString();
			return quote + SheetName.Replace(quoteString, quoteString + quoteString) + quote;
		}

		/// <summary>
		/// Encodes a column number into the alphabetic column index.
		/// </summary>
		/// <param name="C">the column number to encode.</param>
		/// <returns>A string with the alphabetical form of the index.</returns>
		public static string EncodeColumn(int C)
		{
			if (C <= 26) return ((char)('A' + (C - 1))).ToString();
			else return EncodeColumn((C - 1) / 26) + ((char)('A' + ((C - 1) % 26))).ToString();
		}

		/// <summary>
		/// Retrieves or sets a cell reference as in "$A$12".
		/// </summary>
		public string CellRef
		{
			get
			{
				StringBuilder ret = GetSheet();
				if (fColAbsolute) ret.Append(TFormulaMessages.TokenChar(TFormulaToken.fmAbsoluteRef));
				ret.Append(EncodeColumn(Col));
				if (fRowAbsolute) ret.Append(TFormulaMessages.TokenChar(TFormulaToken.fmAbsoluteRef));
				ret.Append(Row.ToString(System.Globalization.CultureInfo.InvariantCulture));
				return ret.ToString();
			}
			set
			{
				if (!TrySetCellRef(value))
				{
					FlxMessages.ThrowException(FlxErr.ErrInvalidCellRef, value);
				}
			}
		}

		private StringBuilder GetSheet()
		{
			StringBuilder ret = new StringBuilder();
			if (fSheet != null && fSheet.Length > 0)
			{
				ret.Append(QuoteSheet(fSheet));
				ret.Append(TFormulaMessages.TokenString(TFormulaToken.fmExternalRef));
			}
			return ret;
		}

		/// <summary>
		/// Returns a wankie-style cell ref as in "RC" or "R6C". The address is relative to a Row and a Col.
		/// </summary>
		/// <param name="cellRow">Row that the RC row address refers to.</param>
		/// <param name="cellCol">Col that the RC col address refers to.</param>
		/// <returns></returns>
		public string CellRefR1C1(int cellRow, int cellCol)
		{
			StringBuilder ret = GetSheet();
			return ret.ToString() + BuildR1C1Reference(this.Row, this.Col, cellRow, cellCol, RowAbsolute, ColAbsolute);
		}

		/// <summary>
		/// Tries to parse a cell reference into the <see cref="Row"/> and <see cref="Col"/> and
		/// <see cref="RowAbsolute"/> and <see cref="ColAbsolute"/> properties.
		/// </summary>
		/// <param name="value">Value to parse. Must be in A1 form.</param>
		/// <returns>true if the string is in a valid cell reference format. False otherwise.</returns>
		public bool TrySetCellRef(string value)
		{
			return TrySetCellRef(value, TReferenceStyle.A1, 0, 0);
		}

		private bool TrySetSheet(string aValue, out string aRef)
		{
			fSheet = string.Empty;
			aRef = aValue.ToUpper(CultureInfo.InvariantCulture);
			string quote = TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
			int splitAt = aRef.IndexOf(quote, StringComparison.Ordinal);
			if (splitAt >= 0)
			{
				fSheet = aRef.Substring(0, splitAt);
				int dummyStart;
				if (fSheet.Length > 2 && !ParseSheetName(fSheet, out fSheet, out dummyStart)) { return false; }
				aRef = aRef.Substring(splitAt + 1);
			}
			return true;
		}

		private bool TryR1C1CellRefValue(string aValue)
		{
			char fmAbsoluteRef = TFormulaMessages.TokenChar(TFormulaToken.fmAbsoluteRef);
			fColAbsolute = aValue.Length > 0 && aValue[0] == fmAbsoluteRef;
			int iCell = 0;
			if (fColAbsolute) iCell ++;

			int col;
			iCell = ParseColumnLetters(aValue, iCell, out col);
			if (iCell < 0) return false;
			Col = col;

			fRowAbsolute = aValue.Length > iCell && aValue[iCell] == fmAbsoluteRef;
			if (fRowAbsolute) iCell ++;

			int row;
			iCell = ParseRowDigits(aValue, iCell, out row);
			if (iCell < 0) return false;
			Row = row;
			return true;
		}


		private bool TryRC(string aValue, int cellRow, int cellCol, out bool aRowIsAll, out bool aColIsAll)
		{
			FormulaParser stack = new FormulaParser(null, -1, false, aValue, false);
			stack.SetOffsets(cellRow - 1, cellCol - 1);
			aRowIsAll = false;
			aColIsAll = false;
			bool ret = stack.ParseR1C1Reference(false, ref fRowAbsolute, ref fColAbsolute, out fRow, out fCol, ref aRowIsAll, ref aColIsAll);
			if (!ret || stack.RemainingText().Trim().Length != 0) return false;
			return true;
		}

		/// <summary>
		/// Tries to parse a cell reference into the <see cref="Row"/> and <see cref="Col"/> properties.
		/// </summary>
		/// <param name="value">Value to parse.</param>
		/// <param name="referenceStyle">Parse as a wankie-style reference (R1C1) or as a A1 style reference.</param>
		/// <param name="cellRow">Row that the R of a RC reference refers to.</param>	
		/// <param name="cellCol">Col that the C of a RC reference refers to..</param>
		/// <returns></returns>
		public bool TrySetCellRef(string value, TReferenceStyle referenceStyle, int cellRow, int cellCol)
		{
			bool colIsAll, rowIsAll;
			return TrySetCellRef(value, referenceStyle, cellRow, cellCol, out colIsAll, out rowIsAll);
		}

		internal bool TrySetCellRef(string value, TReferenceStyle referenceStyle, int cellRow, int cellCol, out bool colIsAll, out bool rowIsAll)
		{
			colIsAll = false;
			rowIsAll = false;
			string c;
			if (!TrySetSheet(value, out c)) { return false; }

			if (referenceStyle == TReferenceStyle.R1C1)
			{
				return TryRC(c, cellRow, cellCol, out colIsAll, out rowIsAll);
			}
			else
			{
				return TryR1C1CellRefValue(c);
			}
		}

		/// <summary>
		/// Parses a string that contains an external workbook name.
		/// </summary>
		/// <param name="value">String to parse.</param>
		/// <param name="workbookName">Returns the workbook name if valid.</param>
		/// <param name="endOfWorkbook">Returns the index of the end of the workbook.</param>
		/// <returns></returns>
		internal static bool ParseSheetName(string value, out string workbookName, out int endOfWorkbook)
		{
			char quote = TFormulaMessages.TokenChar(TFormulaToken.fmSingleQuote);
			endOfWorkbook = 0;
			workbookName = null;
			if (value.Length < 1) return false;

			if (value[0] == quote) //Workbook between quotes.
			{
				if (value.Length < 2) return false;
				System.Text.StringBuilder sb = new StringBuilder();

				endOfWorkbook = 1;
				while (endOfWorkbook < value.Length - 1)
				{
					if (value[endOfWorkbook] == quote)
					{
						if (value[endOfWorkbook + 1] != quote) break;
						endOfWorkbook = endOfWorkbook + 1;
					}
					sb.Append(value[endOfWorkbook]);
					endOfWorkbook = endOfWorkbook + 1;
				}
				endOfWorkbook = endOfWorkbook + 1;
				workbookName = sb.ToString();
			}
			else
			{
				endOfWorkbook = value.LastIndexOf(TFormulaMessages.TokenChar(TFormulaToken.fmExternalRef));
				if (endOfWorkbook < 1) endOfWorkbook = value.Length;
				workbookName = value.Substring(0, endOfWorkbook);
			}
			return true;
		}

		internal static string UnquoteSheetName(string a)
		{
			char quote = TFormulaMessages.TokenChar(TFormulaToken.fmSingleQuote);
			if (a.Length < 1) return a;

			if (a[0] == quote) //Workbook between quotes.
			{
				if (a.Length < 2) return a;
				System.Text.StringBuilder sb = new StringBuilder();

				int endOfWorkbook = 1;
				while (endOfWorkbook < a.Length - 1)
				{
					if (a[endOfWorkbook] == quote)
					{
						if (a[endOfWorkbook + 1] != quote) break;
						endOfWorkbook = endOfWorkbook + 1;
					}
					sb.Append(a[endOfWorkbook]);
					endOfWorkbook = endOfWorkbook + 1;
				}
				if (endOfWorkbook + 1 < a.Length) sb.Append(a.Substring(endOfWorkbook + 1));
				return sb.ToString();
			}
			else
			{
				return a;
			}
		}

		internal static void SplitWorkbookName(string a, out string workbookAndPath, out string sheets)
		{
			string f = UnquoteSheetName(a);
			workbookAndPath = null;
			sheets = f;

			int endOfWorkbook = f.LastIndexOf(FormulaParserBase.TokenString(TFormulaToken.fmWorkbookClose));
			if (endOfWorkbook > 0) //=0 is an error on the file.
			{
				workbookAndPath = f.Substring(0, endOfWorkbook);
				int wstart = workbookAndPath.IndexOf(FormulaParserBase.TokenString(TFormulaToken.fmWorkbookOpen));
				if (wstart >= 0) 
				{
					workbookAndPath = workbookAndPath.Substring(wstart + 1);
				}
				sheets = f.Substring(endOfWorkbook + 1);
			}
		}

		private static bool TryGetWorkbook(ExcelFile xls, string value, out ExcelFile aWorkbook, out int aFirstSheet, out int aLastSheet)
		{
			aWorkbook = xls;
			aFirstSheet = 0;
			aLastSheet = 0;

			string workbook;
			string sheets;
			SplitWorkbookName(value, out workbook, out sheets);

			string[] valueSplit = sheets.Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
			if (valueSplit.Length > 2 || valueSplit.Length < 1) return false;

			if (workbook != null)
			{
				aWorkbook = xls.GetOrAddExternalWorkbook(workbook);
				if (aWorkbook == null) return false;
			}

			aFirstSheet = aWorkbook.GetSheetIndex(valueSplit[0], false);
			if (aFirstSheet < 1) return false;
			aLastSheet = aFirstSheet;

			if (valueSplit.Length > 1)
			{
				aLastSheet = aWorkbook.GetSheetIndex(valueSplit[1], false);
				if (aLastSheet < 1) return false;
			}
			return true;
		}

		internal static void ResolveRangeOrThrow(ExcelFile xls, string value, int sheetIndex, out ExcelFile aWorkbook, out int aFirstSheet, out int aLastSheet, out int aFirstRow, out int aFirstCol, out int aLastRow, out int aLastCol)
		{
			if (!TryResolveRange(xls, value, sheetIndex, out aWorkbook, out aFirstSheet, out aLastSheet, out aFirstRow, out aFirstCol, out aLastRow, out aLastCol))
				FlxMessages.ThrowException(FlxErr.ErrInvalidCellRef, value);
		}

		internal static bool TryResolveRange(ExcelFile xls, string value, int sheetIndex, out ExcelFile aWorkbook, out int aFirstSheet, out int aLastSheet, out int aFirstRow, out int aFirstCol, out int aLastRow, out int aLastCol)
		{
			return TryResolveRange(xls, value, sheetIndex, out aWorkbook, out aFirstSheet, out aLastSheet, out aFirstRow, out aFirstCol, out aLastRow, out aLastCol, TReferenceStyle.A1, 0, 0);
		}

		internal static bool TryResolveRange(ExcelFile xls, string value, int sheetIndex, out ExcelFile aWorkbook, out int aFirstSheet, out int aLastSheet, out int aFirstRow, out int aFirstCol, out int aLastRow, out int aLastCol, TReferenceStyle referenceStyle, int cellRow, int cellCol)
		{
			int i = 0;
			aLastRow = 0; aLastCol = 0; aFirstRow = 0; aFirstCol = 0;

			aWorkbook = xls;
			aFirstSheet = 0;
			aLastSheet = 0;

			string workbook;
			if (value.IndexOf(TFormulaMessages.TokenChar(TFormulaToken.fmExternalRef)) >= 0 )
			{
				if (xls == null) return false;
				if (!ParseSheetName(value, out workbook, out i)) return false;
				if (!TryGetWorkbook(xls, workbook, out aWorkbook, out aFirstSheet, out aLastSheet)) return false;
				if (i < 1 || i + 1 >= value.Length || value[i] != TFormulaMessages.TokenChar(TFormulaToken.fmExternalRef)) return false;
				++i; //Eat !
			}
			else
			{
				aWorkbook = xls;
				aFirstSheet = sheetIndex;
				aLastSheet = sheetIndex;

			}

			string r = value.Substring(i);
			string[] aRef = r.Split(TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep));
			if (aRef.Length > 2 || aRef.Length < 1) return false;

			if (referenceStyle == TReferenceStyle.A1 && aRef.Length == 2 && TryRelativeRowRelativeCol(aRef, out aFirstRow, out aLastRow, out aFirstCol, out aLastCol)) return true;

			TCellAddress ca = new TCellAddress();
			bool refFirstColIsAll, refFirstRowIsAll;
			if (!ca.TrySetCellRef(aRef[0], referenceStyle, cellRow, cellCol, out refFirstColIsAll, out refFirstRowIsAll)) return false;
			aFirstRow = ca.Row;
			aFirstCol = ca.Col;
			bool refLastColIsAll = true;
			bool refLastRowIsAll = true;

			if (aRef.Length == 2 && !ca.TrySetCellRef(aRef[1], referenceStyle, cellRow, cellCol, out refLastColIsAll, out refLastRowIsAll)) return false;

			aLastRow = ca.Row;
			aLastCol = ca.Col;

			if (refFirstColIsAll)
			{
				if (refLastColIsAll)
				{
					aFirstCol = 1;
					aLastCol = FlxConsts.Max_Columns + 1;
				}
			}

			if (refFirstRowIsAll)
			{
				if (refLastRowIsAll)
				{
					aFirstRow = 1;
					aLastRow = FlxConsts.Max_Rows + 1;
				}
			}
			return true;
		}


		private static bool TryRelativeRowRelativeCol(string[] aRef, out int aFirstRow, out int aLastRow, out int aFirstCol, out int aLastCol)
		{
			aLastRow = 0; aLastCol = 0;
			string first3Up = aRef[0].ToUpper(CultureInfo.InvariantCulture);
			string last3Up = aRef[1].ToUpper(CultureInfo.InvariantCulture);

			if (TryRow(first3Up, out aFirstRow) && TryRow(last3Up, out aLastRow))
			{
				if (aFirstRow > aLastRow)
				{
					int tmp = aFirstRow; aFirstRow = aLastRow; aLastRow = tmp;
				}
				aFirstCol = 1;
				aLastCol = FlxConsts.Max_Columns + 1;
				return true;
			}
			else if (TryCol(first3Up, out aFirstCol) && TryCol(last3Up, out aLastCol))
			{
				if (aFirstCol > aLastCol)
				{
					int tmp = aFirstCol; aFirstCol = aLastCol; aLastCol = tmp;
				}
				aFirstRow = 1;
				aLastRow = FlxConsts.Max_Rows + 1;
				return true;
			}
			return false;
		}

		private static bool TryCol(string value, out int result)
		{
			bool isAbsolute = value.Length > 0 && value[0] == TFormulaMessages.TokenChar(TFormulaToken.fmAbsoluteRef);
			int idxCol = 0; if (isAbsolute) idxCol ++;

			idxCol = ParseColumnLetters(value, idxCol, out result);
			return idxCol == value.Length;
		}

		private static bool TryRow(string value, out int result)
		{
			bool isAbsolute = value.Length > 0 && value[0] == TFormulaMessages.TokenChar(TFormulaToken.fmAbsoluteRef);
			int idxCol = 0; if (isAbsolute) idxCol ++;
			idxCol = ParseRowDigits(value, idxCol, out result);
			return idxCol == value.Length;
		}

		internal static int ParseColumnLetters(string value, int idxCol, out int rowCol)
		{
			rowCol = 0;
			int i = idxCol;
			for (; i < value.Length; i++)
			{
				char c = value[i];
				if (c >= 'a' && c <= 'z') c = (char)(c - 0x20);
				if (c < 'A' || c > 'Z') break;
				if ((i - idxCol) > FlxConsts.Max_LettersInColumnName) return -1;
				rowCol *= 26;
				rowCol += (c - 'A' + 1);
			}
			if (rowCol < 1 || rowCol > FlxConsts.Max_Columns + 1) return -1;
			return i;
		}

		internal static int ParseRowDigits(string value, int idxCol, out int rowCol)
		{
			rowCol = 0;
			int i = idxCol;
			for (; i < value.Length; i++)
			{
				char c = value[i];
				if (c < '0' || c > '9') return -1;
				rowCol *= 10;
				rowCol += (c - '0');
				if (rowCol > FlxConsts.Max_Rows + 1) return -1;
			}
			if (rowCol < 1 || rowCol > FlxConsts.Max_Rows + 1) return -1;
			return i;
		}

		internal static string BuildR1C1Reference(int aRow, int aCol, int cellRow, int cellCol, bool rowIsAbsolute, bool colIsAbsolute)
		{
			string r = FormulaParserBase.TokenString(TFormulaToken.fmR1C1_R);
			r += BuildR1C1Component(aRow, cellRow, rowIsAbsolute);
			r += FormulaParserBase.TokenString(TFormulaToken.fmR1C1_C);
			r += BuildR1C1Component(aCol, cellCol, colIsAbsolute);
			return r;
		}

		internal static string BuildR1C1Component(int aRow, int cellRow, bool rowIsAbsolute)
		{
			if (rowIsAbsolute) return aRow.ToString();
			int delta = aRow - cellRow;
			if (delta == 0) return string.Empty;
			return FormulaParserBase.TokenString(TFormulaToken.fmR1C1RelativeRefStart) + delta.ToString() + FormulaParserBase.TokenString(TFormulaToken.fmR1C1RelativeRefEnd);
		}
		#endregion

		/// <summary>
		/// Overrides Base Equals
		/// </summary>
		public override bool Equals(Object obj)
		{
			TCellAddress o = obj as TCellAddress;
			if (o == null) return false;
			return o.fRow == fRow && o.fCol == fCol && o.fRowAbsolute == fRowAbsolute && o.fColAbsolute == fColAbsolute && o.fSheet == fSheet;
		}

		/// <summary>
		/// Overrides Base GetHashCode
		/// </summary>
		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { fRow, fCol, fRowAbsolute, fColAbsolute, fSheet });
		}

	}

	#endregion

	#region TCellAddressRange

	/// <summary>
	/// Cell address of a Cell Range
	/// </summary>
	public class TCellAddressRange
	{
		#region Private Members

		TCellAddress fTopLeft;
		TCellAddress fBottomRight;
		#endregion

		#region Constructor

		/// <summary>
		/// Creates a new <see cref="TCellAddressRange">instance</see> of the this object.
		/// </summary>
		/// <param name="aTopLeft">Top left cell address.</param>
		/// <param name="aBottomRight">Bottom right cell address.</param>
		public TCellAddressRange(TCellAddress aTopLeft, TCellAddress aBottomRight)
		{
			TopLeft = aTopLeft;
			BottomRight = aBottomRight;
		}
		#endregion

		#region Properties

		/// <summary>
		/// The top left cell address.
		/// </summary>
		public TCellAddress TopLeft
		{
			get
			{
				return fTopLeft;
			}
			set
			{
				if (value == null)
				{
					FlxMessages.ThrowException(FlxErr.ErrPropertyMustNotBeNull, "TopLeft");
				}
				fTopLeft = value;
			}
		}

		/// <summary>
		/// The bottom right cell address.
		/// </summary>
		public TCellAddress BottomRight
		{
			get
			{
				return fBottomRight;
			}
			set
			{
				if (value == null)
				{
					FlxMessages.ThrowException(FlxErr.ErrPropertyMustNotBeNull, "BottomRight");
				}
				fBottomRight = value;
			}
		}
		#endregion

		#region Overrides
		/// <summary>
		/// Overrides Base Equals
		/// </summary>
		public override bool Equals(Object obj)
		{
			TCellAddressRange elem = obj as TCellAddressRange;
			if (elem == null) return false;
			return object.Equals(this.TopLeft, elem.TopLeft) && object.Equals(this.BottomRight, elem.BottomRight);
		}

		/// <summary>
		/// Overrides Base GetHashCode
		/// </summary>
		public override int GetHashCode()
		{
			return HashCombiner.HashObjects(new object[] { TopLeft, BottomRight });
		}
		#endregion
	}

	#endregion

	#region TCropArea

	/// <summary>
	/// Represents an area of a picture to crop.
	/// </summary>
	public class TCropArea : ICloneable
	{
		int fCropFromTop;
		int fCropFromBottom;
		int fCropFromLeft;
		int fCropFromRight;

		/// <summary>
		/// Creates a new instance of a TCropArea
		/// </summary>
		public TCropArea()
		{
		}

		/// <summary>
		/// Creates a new instance of a TCropArea
		/// </summary>
		/// <param name="aCropFromLeft">Percentage of the picture to crop from the left."/></param>
		/// <param name="aCropFromTop">Percentage of the picture to crop from the top."/></param>
		/// <param name="aCropFromRight">Percentage of the picture to crop from the right."/></param>
		/// <param name="aCropFromBottom">Percentage of the picture to crop from the bottom."/></param>
		public TCropArea(int aCropFromTop, int aCropFromBottom, int aCropFromLeft,int aCropFromRight)
		{
			fCropFromTop = aCropFromTop;
			fCropFromBottom = aCropFromBottom;
			fCropFromLeft = aCropFromLeft;
			fCropFromRight = aCropFromRight;
		}
		/// <summary>
		/// Percentage of the picture to crop from the top.
		/// </summary>
		public int CropFromTop
		{
			get
			{
				return fCropFromTop;
			}

			set
			{
				fCropFromTop = value;
			}
		}
		/// <summary>
		/// Percentage of the picture to crop from the bottom.
		/// </summary>
		public int CropFromBottom
		{
			get
			{
				return fCropFromBottom;
			}
			set
			{
				fCropFromBottom = value;
			}
		}
		/// <summary>
		/// Percentage of the picture to crop from the left.
		/// </summary>
		public int CropFromLeft
		{
			get
			{
				return fCropFromLeft;
			}

			set
			{
				fCropFromLeft = value;
			}
		}
		/// <summary>
		/// Percentage of the picture to crop from the right.
		/// </summary>
		public int CropFromRight
		{
			get
			{
				return fCropFromRight;
			}

			set
			{
				fCropFromRight = value;
			}
		}

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		/// <summary>
		/// Returns true if nothing is cropped.
		/// </summary>
		public bool IsEmpty()
		{
			return CropFromLeft == 0 && CropFromTop == 0 && CropFromRight == 0 && CropFromBottom == 0;
		}

		/// <summary>
		/// Returns true if the values are the same (even if the object reference is different).
		/// If both are null, it returns true.
		/// </summary>
		/// <param name="a1"></param>
		/// <param name="a2"></param>
		/// <returns></returns>
		public static bool EqualValues(TCropArea a1, TCropArea a2)
		{
			if (a1 == null) return a2 == null;
			if (a2 == null) return false;

			return	a1.fCropFromTop == a2.fCropFromTop &&
					a1.fCropFromBottom == a2.fCropFromBottom &&
					a1.fCropFromLeft == a2.fCropFromLeft &&
					a1.fCropFromRight == a2.fCropFromRight;
		}
	}
	#endregion
}
