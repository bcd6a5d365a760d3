using System;
using System.Globalization;
using FlexCel.Core;

namespace XlsRecords
{
	/// <summary>
	/// Searches cells on a sheet.
	/// </summary>
	internal static class CellFinder
	{
		/// <summary>
		/// Use this method to search for a cell on the sheet.
		/// </summary>
		/// <param name="xls">An ExcelFile object. Must contain the workbook to search.</param>
		/// <param name="searchinginside">The range to search. Use null to search in all the used cells of the sheet.</param>
		/// <param name="lastSearchedCell">The last cell that was found.
		/// Use this parameter to continue the search after a found cell.
		/// Use null to start a new search.
		/// </param>
		/// <param name="includeCellNotes">True to search column by column, false to search row by row.</param>
		/// <param name="finder">The object that compares the cells and handles the matches.</param>
		public static void Find(ExcelFile xls, TXlsCellRange searchinginside, TCellAddress lastSearchedCell, bool includeCellNotes, CellMatcher finder)
		{
			// Without a range, rows and columns run from 1 to the sheet's row and column counts.
			int firstrow = 1;
			int lastrow = 0;
			int firstcol = 1;
			int lastcol = 0;

			if (searchinginside != null)
			{
				firstrow = searchinginside.Top;
				lastrow = searchinginside.Bottom;
				firstcol = searchinginside.Left;
				lastcol = searchinginside.Right;
			}
			else
			{
				lastrow = xls.RowCount;
				lastcol = xls.ColCount;
			}

			int c = firstcol;
			int r = firstrow;
			
			// To resume, it moves one step past the last found cell in the scan direction. The row
			// moves in column mode and the column moves in row mode. Running past the end wraps to
			// the start of the next column or row.
			if (lastSearchedCell != null)
			{
				r = lastSearchedCell.Row;
				if (includeCellNotes) r++;

				c = lastSearchedCell.Col;
				if(!includeCellNotes) c++;

				if (r > lastrow)
				{
					r = firstrow;
					c++;
				}

				if (c > lastcol)
				{
					c = firstcol;
					r++;
				}
			}

			// The true path scans columns first and the false path scans rows first.
			if (includeCellNotes) Search_attachedLabel(xls, r, firstrow, lastrow, c, lastcol, finder);
			else Search_attachedValue(xls, r, lastrow, c, firstcol, lastcol, finder);
		}

		/// <summary>
		/// Scans column by column, going down each column, and stops at the first cell the matcher
		/// accepts. Only the starting column begins at startingAtRow; every later column starts at
		/// firstrow.
		/// </summary>
		private static void Search_attachedLabel(ExcelFile xls, int startingAtRow, int firstrow, int lastrow, int startingAtCol, int lastCol, CellMatcher finder)
		{
			int MaxColInSurvey = 0;
			// Rows past the used area are never scanned, even when the range asks for more.
			lastrow = Math.Min(xls.RowCount, lastrow);
			
			for (int col = startingAtCol; col <= lastCol; col++)
			{
				int startingrow;
				if (col == startingAtCol) startingrow = startingAtRow;
				else startingrow = firstrow;

				if (col > startingAtCol + 1 && col > MaxColInSurvey) break; //If we are after start+1, we search only the cols scanned in start+1. else there can be rows that are empty, and are not handled correctly.

				for (int row = startingrow; row <= lastrow; row++)
				{
					// The first two columns are scanned fully. While doing so, it records the
					// widest column any row reaches, and that limit cuts the scan short
					// afterwards.
					if (col <= startingAtCol + 1)
					{
						int imaxCol = xls.ColFromIndex(row, xls.ColCountInRow(row));
						if (imaxCol > MaxColInSurvey)
							MaxColInSurvey = imaxCol;
					}

					object val = xls.GetCellValue(row, col);
					if (finder.OnCompare(xls, val, row, col)) return;                    
				}
			}
			// Reached only when nothing matched; a match returns above without clearing the
			// matcher.
			finder.Clear();
		}

		/// <summary>
		/// Scans row by row over stored cells only, walking each row by cell index instead of by
		/// column number. Empty cells are never passed to the matcher.
		/// </summary>
		private static void Search_attachedValue(ExcelFile xls, int firstrow, int lastrow, int startingAtCol, int firstcol, int lastCol, CellMatcher finder)
		{
			int r = firstrow;
			lastrow = Math.Min(xls.RowCount, lastrow);
			while (r <= lastrow)
			{
				int col;
				// Only the first row resumes at startingAtCol; later rows start at firstcol.
				if (r == firstrow)
					col = xls.ColToIndex(firstrow, startingAtCol);
				else 
					col = xls.ColToIndex(r, firstcol);

				int maxCol = xls.ColCountInRow(r);
				while (col <= maxCol)
				{
					int originalcol = -1;
					int realCol = xls.ColFromIndex(r, col);

					// Stored cells left of the range are skipped. The break below treats indexes
					// as running in column order, so nothing after a cell past lastCol can be
					// inside the range.
					if (realCol < firstcol)
					{
						col++;
						continue;
					}
					if (realCol > lastCol)
					{
						break;
					}

                    object val = xls.GetCellValueIndexed(r, col, ref originalcol);
                    if (finder.OnCompare(xls, val, r, realCol)) return;                    

					col++;
				}
				r++;
			}
			// Called only when the whole range was scanned with no match that stopped the search.
			finder.Clear();
		}
	}

    /// <summary>
    /// Compares cell values against a value to find.
    /// </summary>
    internal abstract class CellMatcher
    {
        /// <summary>Clears the finder resources.</summary>
		internal abstract void Clear();

        internal abstract bool OnMatch(ExcelFile Xls, object Val, int Row, int Col);

        protected readonly bool matchCase;

        protected readonly bool searchFormulas;
        protected readonly bool exactMatch;

        private string SearchExactString = null;
        
        private StringComparison StringComparison;

        private object searchFor;

        protected string searchText;

        protected string upperTargetText;

        /// <summary>
        /// The value to find is converted once. Its text and upper-case text are kept only when the
        /// converted value is not null.
        /// </summary>
        internal CellMatcher(bool backwardCompatible, object val, bool ignoreCase, bool matchFormulas, bool exactValue)
        {
            searchFor = TExcelTypes.ConvertToAllowedObject(val, backwardCompatible);
            SearchExactString = val as string;
            // Despite its name, matchCase stores ignoreCase, so true means case is ignored.
            matchCase = ignoreCase;
            if (ignoreCase)
                StringComparison = System.StringComparison.CurrentCultureIgnoreCase;
            else
                StringComparison = System.StringComparison.CurrentCulture;

            searchFormulas = matchFormulas;
            exactMatch = exactValue;
            if (searchFor != null)
            {
                searchText = val.ToString();
                upperTargetText = searchText.ToUpper(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Returns true to stop the search at this cell. A matcher that always returns false from
        /// OnMatch makes the finder visit the whole range.
        /// </summary>
        internal virtual bool OnCompare(ExcelFile Xls, object Val, int Row, int Col)
		{
            object val = Val;
            // When searching formulas, a formula cell is compared by its text. Only the top-left
            // cell of a formula span is compared, so a span counts once.
            if (searchFormulas)
            {
                TFormula f = Val as TFormula;
                if (f != null)
                {
                    if (!f.Span.IsTopLeft) return false; //If we are searching for formulas, don't match contiguous cells.

                    val = f.Text;
                }
            }

			// A null search value matches only empty cells. Otherwise empty cells never match.
			if (searchFor == null)
				return val == null && OnMatch(Xls, val, Row, Col);

			if (val == null) return false;

			// An exact string search compares with the current culture and honours ignore-case.
			// Any other exact search uses Equals against the converted value.
			if (exactMatch)
			{
                if (SearchExactString != null)
                {
                    string v = val as string;
                    if (v != null && string.Equals(v, SearchExactString, StringComparison)) return OnMatch(Xls, val, Row, Col);
                    else return false;
                }

                if (searchFor.Equals(val)) return OnMatch(Xls, val, Row, Col);
				return false;
			}

            // A partial match tests for a substring of the value's text. With ignore-case on, both
            // sides are upper-cased with the current culture first.
            string stringValue = val.ToString();

			if (matchCase)
			{
                if (stringValue.ToUpper(CultureInfo.CurrentCulture).IndexOf(upperTargetText) >= 0) return OnMatch(Xls, val, Row, Col);
            }
            else
            {
                if (stringValue.IndexOf(searchText) >= 0) return OnMatch(Xls, val, Row, Col);
			} 
			return false;
		}
    }

    /// <summary>
    /// Finds a value on a workbook and remembers the cell where it was found.
    /// </summary>
    internal class AddressCellMatcher : CellMatcher
    {
        /// <summary>Returns the cell address where the value was found.</summary>
        /// <remarks>If no match was found, this field holds a null value.</remarks>
        public TCellAddress LastAddress = null;
        /// <summary>
		/// Creates a new AddressCellMatcher object.
		/// </summary>
		/// <param name="backwardCompatible">Passed to the conversion of the value to find.</param>
		/// <param name="Val">The value to find.</param>
		/// <param name="ignoreCase">True if you want to ignore the case of letters when searching.</param>
		/// <param name="matchFormulas">True if you want to search the text of formulas.</param>
		/// <param name="exactValue">If true, the value must match exactly, if false, it will match partial strings.</param>
		internal AddressCellMatcher(bool backwardCompatible, object Val, bool ignoreCase, bool matchFormulas, bool exactValue) : base(backwardCompatible, Val, ignoreCase, matchFormulas, exactValue)
		{
			
		}

        /// <summary>
        /// Clears the address before each compare, so after a search it holds only the cell that
        /// stopped the search, or null.
        /// </summary>
        internal override bool OnCompare(ExcelFile Xls, object Val, int Row, int Col)
        {
            LastAddress = null;
            return base.OnCompare(Xls, Val, Row, Col);
        }

        internal override bool OnMatch(ExcelFile Xls, object Val, int Row, int Col)
        {
            this.LastAddress = new TCellAddress(Row, Col);
            return true;
        }

        internal override void Clear()
        {
            LastAddress = null;
        }
    }

    /// <summary>
    /// Finds a value on a workbook and replaces it with a new text.
    /// </summary>
    internal class ReplaceCellMatcher : CellMatcher
    {
        TRichString NewText;

        public int ReplacementCount;

        /// <summary>
		/// Creates a new ReplaceCellMatcher object.
		/// </summary>
		/// <param name="backwardCompatible">Passed to the conversion of the value to find.</param>
		/// <param name="Val">The value to find.</param>
		/// <param name="newText">The replacement value.</param>
		/// <param name="ignoreCase">True if you want to ignore the case of letters when searching.</param>
		/// <param name="matchFormulas">True if you want to search the text of formulas.</param>
		/// <param name="exactValue">If true, the value must match exactly, if false, it will match partial strings.</param>
		internal ReplaceCellMatcher(bool backwardCompatible, object Val, object newText, bool ignoreCase, bool matchFormulas, bool exactValue) : base(backwardCompatible, Val, ignoreCase, matchFormulas, exactValue)
		{
			// A non-rich replacement becomes a rich string from its text, and a null replacement
			// becomes an empty rich string.
			NewText = newText as TRichString;
			if (NewText == null && newText != null) NewText = new TRichString(newText.ToString());
			if (NewText == null) NewText = new TRichString();
		}

        /// <summary>
        /// Always returns false so that every matching cell in the range is replaced.
        /// ReplacementCount counts the cells changed.
        /// </summary>
        internal override bool OnMatch(ExcelFile Xls, object Val, int Row, int Col)
        {
            // Formula cells are left alone unless formula text is being searched.
            if (!searchFormulas && Val is TFormula) return false;

            if (Val == null) return false;
            TRichString s = Val as TRichString;
            if (s == null) s = new TRichString(Support.ValueConverter.ToString(Val));

            TRichString s1 = s.Replace(searchText, NewText.ToString(), matchCase);
            

            // A result that starts with the formula start token is written back as a formula,
            // keeping the old span when the old value was a formula.
            if (s1 != null && s1.Value != null && s1.Length > 0 && s1.Value.StartsWith(TFormulaMessages.TokenString(TFormulaToken.fmStartFormula)))
            {
                Xls.SetCellValue(Row, Col, new TFormula(s1.Value, null,
                  (Val as TFormula) == null ? default(TFormulaSpan) : ((TFormula)Val).Span));
            }
            else
            {
                if (Val as TFormula != null && !((TFormula)Val).Span.IsOneCell) return false; //Don't replace formula text without checking for spans.
                Xls.SetCellFromString(Row, Col, s1);
            }
            ReplacementCount++;

            return false; //continue searching until we reach the end.

        }

        internal override void Clear()
        {

        }
    }
}
