/*
 * Finds the rank-th value among the numbers of a cell range or array. It keeps a buffer of size
 * rank, ordered by IsBefore, that holds the rank best candidates seen so far. EvaluateRange and
 * EvaluateArray pass each number to AddValue, which either appends it or calls InsertValue. Once
 * the buffer is full, both return its last slot. Every entry point sets RangeUsed.
 */
using System;

namespace Support
{
	internal class KthValueFunction : EvalStack
	{
		/// <summary>
		/// n becomes the buffer size. It is not checked here; a value of zero or less is rejected
		/// later, when evaluation runs.
		/// </summary>
		internal KthValueFunction(int n, bool smallerValues)
		{
			rank = n;
			this.smallerValues = smallerValues;
			RangeUsed = false;
		}

		private int rank;
        private bool smallerValues;
        /// <summary>
        /// Set to true by EvaluateRange, EvaluateArray and CombineValues alike.
        /// </summary>
        internal bool RangeUsed;

        internal override object EvaluateRange(EvalContext context, int sheet1, int sheet2, int row1, int col1, int row2, int col2, EvalOptions options, CellInfo cellInfo)
        {
            RangeUsed = true;
            // A rank of zero or less gives #NUM before any cell is read, which also avoids
            // allocating an array of size zero.
            if (rank <= 0) return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            // Buffer of the rank best numbers seen; only values[0..found-1] hold data.
            double[] values = new double[rank];
            int found = 0;

            EvalStack.GetRange(ref sheet1, ref sheet2, ref row1, ref col1, ref row2, ref col2);
            for (int sheet = sheet1; sheet <= sheet2; sheet++)
            {
                int rowCount = context.Workbook.GetRowCount(sheet);

                for (int r = row1; r <= row2; r++)
                {
                  if (r > rowCount) break;	// this would prevent rows that don't exist from expanding row count.
                  if (options.ignoreHidden && context.Workbook.GetRowHidden(sheet, r)) continue;
  
                  // Walks the row's stored cells from the last one at or before col2 downward. The
                  // break below relies on columns falling as index falls.
                  for (int index = context.Workbook.ColToIndex(sheet, r, col2); index > 0; index--)
                  {
                      int col = context.Workbook.ColFromIndex(sheet, r, index);
                      if (col > col2 || col == 0) continue;
                      if (col < col1) break;
                      object cell = EvalStack.ConvertToAllowedObject(context.Workbook.EvaluateCell(sheet, r, col, options, cellInfo), context.Workbook.OptionsDates1904);
                      if (cell is FlexCel.Core.TFlxFormulaErrorValue)
                      {
                          // Without collapseErrorRanges, the first error cell becomes the whole
                          // result.
                          if (!options.collapseErrorRanges) return cell;
                          continue;
                      }
                      if (cell is Double)
                      {
                          AddValue(values, ref found, (double)cell);
                      }
                  }
                }
            }

            // If the range holds fewer numbers than rank, the result is #NUM; for example, rank 3
            // over a range with only two numbers.
            if (found != values.Length) return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            return values[values.Length - 1];
        }

        /// <summary>
        /// Example with smallerValues false and rank 2: adding 4, 9 and 1 gives [4], then [4,9].
        /// Then 1 goes through InsertValue, which shifts both entries and yields [1,4], so the
        /// result is 4.
        /// </summary>
        private void AddValue(double[] values, ref int count, double value)
        {
            if (count < values.Length)
            {
                // When IsBefore(value, last entry) holds, the value belongs at the end, so it is
                // appended without shifting.
                if (count == 0 || IsBefore(value, values[count - 1]))
                {
                    values[count] = value;
                }
                else
                {
                    InsertValue(values, count, value);
                }
                count++;
            }
            else
            {
                // With a full buffer the new value displaces entries only if it belongs before the
                // last one. Otherwise InsertValue writes nothing.
                InsertValue(values, count, value);
            }
        }

        /// <summary>
        /// Shifts entries right while IsBefore(entry, value) holds, dropping whatever is pushed
        /// past the end. It then writes value into the gap, unless that gap is itself past the end.
        /// </summary>
        private void InsertValue(double[] values, int count, double value)
        {
            int i = count - 1;
            for (; i >= 0; i--)
            {
                if (!IsBefore(values[i], value)) break;
                if (i + 1 < values.Length) values[i + 1] = values[i];
            }
            if (i + 1 < values.Length) values[i + 1] = value;
        }

        /// <summary>
        /// True sorts the buffer descending, so it keeps the rank largest numbers; false sorts it
        /// ascending and keeps the rank smallest. Equal values are never before each other, so a
        /// tie arriving when the buffer is full is dropped.
        /// </summary>
        internal bool IsBefore(double first, double second)
        {
            if (smallerValues) return first < second;
            return first > second;
        }

        /// <summary>
        /// Combining the results of separate arguments always yields #N/A.
        /// </summary>
        internal override object CombineValues(object left, object right)
        {
            RangeUsed = true;
            return FlexCel.Core.TFlxFormulaErrorValue.ErrNA;
        }

       #region Array Formulas
        /// <summary>
        /// Same selection over an array's elements. Anything that is not a double, errors included,
        /// is skipped.
        /// </summary>
        internal override object EvaluateArray(object[,] values)
        {
            RangeUsed = true;
            if (rank <= 0) return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            double[] v = new double[rank];
            int found = 0;

            for (int r = 0; r < values.GetLength(0); r++)
                for (int c = 0; c < values.GetLength(1); c++)
                    if (values[r, c] is Double)
                    {
                        Double k = (Double)values[r, c];
                        AddValue(v, ref found, k);
                    }

            // As in EvaluateRange, fewer numbers than rank gives #NUM.
            if (found != v.Length) return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            return v[v.Length - 1];
        }
       #endregion

	}
}
