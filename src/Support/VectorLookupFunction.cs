/*
 * Implements the search steps of a vertical lookup: the first column of a range or array is
 * searched for the value, and the cell in the same row at the 1-based return column is returned.
 * ExactMatch scans top to bottom for the first equal value. ApproximateMatch runs a binary search
 * and otherwise takes the row just before where the search ends, if it has the same type as the
 * value. Both paths end in GetResult, which rejects return columns outside the area with ErrRef.
 */
using System;
using FlexCel.Core;

namespace Support
{
   internal class VectorLookupFunction: LookupFunctionBase
   {
      internal VectorLookupFunction(int id, FontIndex name, ParseContext group):base(id, name, group){}

      /// <summary>
      /// row is the return column number and index is the sheet row. With c1 = 2 and row 3, the
      /// value comes from column 4 of row index. A column past c2 gives ErrRef.
      /// </summary>
      private static object GetResult(ExcelFile xls, int sheet, int c1, int c2, int row, EvalOptions options, CellInfo cellInfo, int index)
      {
         if (c1 + row - 1 > c2) return TFlxFormulaErrorValue.ErrRef;
         return xls.EvaluateCell(sheet, index, c1 + row - 1, options, cellInfo);
      }

      private static object GetResult(object[,] lookup_array, int retcol, int row)
      {
         // retcol is 1-based, so 0, a negative number or a value beyond the array width gives
         // ErrRef.
         if (retcol - 1 >= lookup_array.GetLength(1) || retcol - 1 < 0) return TFlxFormulaErrorValue.ErrRef;
         return lookup_array[row, retcol - 1];
      }

      protected override object ExactMatch(ExcelFile xls, int sheet, int r1, int c1, int r2, int c2, object value, int retcol, EvalOptions options, CellInfo cell)
      {
         int tmp1 = 0;
         int tmp2 = 0;
         FormulaNode.NormalizeRanges(ref tmp1, ref tmp2, ref r1, ref c1, ref r2, ref c2);
         // Rows beyond GetRowCount for the sheet are not scanned.
         int lastRow = Math.Min(r2, xls.GetRowCount(sheet));
         for (int i = r1; i <= lastRow; i++)
         {
            object o1 = xls.EvaluateCell(sheet, i, c1, options, cell);
            // Comparisons that do not give an int are skipped, so mixed types never match.
            object c = FormulaNode.CompareValues(o1, value);
            if (c is int)
            {
               int r = (int)(c);
               if (r == 0) return GetResult(xls, sheet, c1, c2, retcol, options, cell, i);
            }
         }
         return TFlxFormulaErrorValue.ErrNA;
      }

      protected override object ExactMatch(object[,] lookup_array, object value, int retcol)
      {
         for (int i = 0; i < lookup_array.GetLength(0); i++)
         {
            object c = FormulaNode.CompareValues(lookup_array[i, 0], value);
            if (c is int)
            {
               int r = (int)(c);
               if (r == 0) return GetResult(lookup_array, retcol, i);
            }
         }
         return TFlxFormulaErrorValue.ErrNA;
      }

      protected override object ApproximateMatch(ExcelFile xls, int indexSheet, int r1, int c1, int r2, int c2, object lookup_value, int step, EvalOptions options, CellInfo cell)
      {
         int tmp1 = 0;
         int tmp2 = 0;
         FormulaNode.NormalizeRanges(ref tmp1, ref tmp2, ref r1, ref c1, ref r2, ref c2);
			bool found;
         return BinarySearch(xls, indexSheet, r1, c1, r2, c2, lookup_value, step, options, cell, out found);
      }

      /// <summary>
      /// mid is an offset from r1. A blank cell or a comparison without an int result cannot steer
      /// the search, so the rows after mid are searched first and then those before it, each by
      /// recursion with narrowed bounds. Otherwise a negative comparison raises the lower bound and
      /// a positive one lowers the upper bound, and zero returns that row at once. Example over
      /// four rows comparing negative, negative, positive, positive: mid 2 sets top to 2, mid 1
      /// sets bottom to 2, and the answer is row offset 1.
      /// </summary>
      private object BinarySearch(ExcelFile xls, int indexSheet, int r1, int c1, int r2, int c2, object lookup_value, int lrow_step, EvalOptions options , CellInfo cellInfo, out bool found)
      {
         //Binary search algorithm.
         //We might compare miss-typed objects while descending the tree, so we have to try both halves when that happens.
         int nrows = r2 - r1 + 1;
         int bottom = 0;
         int top = nrows;
         while (bottom < top)
         {
            int mid = (bottom + top) / 2; 
            object o1 = xls.EvaluateCell(indexSheet, r1 + mid, c1, options, cellInfo);
            object c = o1 == null ? null : FormulaNode.CompareValues(o1, lookup_value);
            if (!(c is int))
            {
					object o = BinarySearch(xls, indexSheet, r1 + mid + 1, c1, r2, c2, lookup_value, lrow_step, options, cellInfo, out found);
					if (found) return o;
					return BinarySearch(xls, indexSheet, r1, c1, r1 + mid - 1, c2, lookup_value, lrow_step, options, cellInfo, out found);
            }

            int r = (int)(c);
				if (r < 0) bottom = mid + 1;
				else if (r == 0)
				{
					found = true;
					return GetResult(xls, indexSheet, c1, c2, lrow_step, options, cellInfo, r1 + mid);
				}
				else top = mid;
         }
         // bottom now points at the last row that compared negative, and -1 means none did. found
         // is set from that alone, before the type check below.
         bottom--;
         found = bottom >= 0;
         if (found && FormulaNode.AreSameType(xls.EvaluateCell(indexSheet, r1 + bottom, c1, options, cellInfo), lookup_value)) return GetResult(xls, indexSheet, c1, c2, lrow_step, options, cellInfo, r1 + bottom);
         return TFlxFormulaErrorValue.ErrNA;
      }

      protected override object ApproximateMatch(object[,] lookup_array, object lookup_value, int lrow_step)
      {
			bool found;
			return BinarySearchArray(lookup_array, 0, lookup_array.GetLength(0), lookup_value, lrow_step, out found); 
      }

      /// <summary>
      /// Runs the same search over array rows in [bottom, top). start keeps the first row of this
      /// call, so found only counts a row inside it.
      /// </summary>
      private object BinarySearchArray(object[,] lookup_array, int bottom, int top, object lookup_value, int lrow_step, out bool found)
      {
         //Binary search algorithm.  We might compare miss-typed objects while descending the tree, so we have to try both halves when that happens.
         int start = bottom;
         while (bottom < top)
         {
            int mid = (bottom + top) / 2;
            object o1 = FormulaNode.CompareValues(lookup_array[mid, 0], lookup_value);
            if (!(o1 is int))
            {
					object o = BinarySearchArray(lookup_array, mid + 1, top, lookup_value, lrow_step, out found);
					if (found) return o;
					return BinarySearchArray(lookup_array, bottom, mid, lookup_value, lrow_step, out found);
            }

            int i3 = (int)(o1);
				if (i3 < 0) bottom = mid + 1;
				else if (i3 == 0)
				{
					found = true;
					return GetResult(lookup_array, lrow_step, mid);
				}
				else top = mid;
         }
         bottom--;
         found = bottom >= start;
         if (found && FormulaNode.AreSameType(lookup_array[bottom,0], lookup_value)) return GetResult(lookup_array, lrow_step, bottom);
         return TFlxFormulaErrorValue.ErrNA;
      }
   
   }
}
