/*
 * Looks up a value in a lookup vector and returns the entry at the same position in a result
 * vector. Arguments are read as the result vector (only with three or more arguments), then the
 * lookup vector, then the value. With two arguments, the result vector is the last row or column
 * of the lookup area, and the lookup is cut to its first row or column. Positions come from
 * MatchFunction's search methods with match type 1.
 */
using System;
using FlexCel.Core;

namespace Support
{
   internal class IndexFunction: DependentFunction
   {
      private const TFlxFormulaErrorValue Correct = (TFlxFormulaErrorValue)255;

      internal IndexFunction(int id, FontIndex name, ParseContext group): base(id, name, group){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         global::CellReference f1 = null;
         global::CellReference f2 = null;
         object[,] arrValue = null;
         TFlxFormulaErrorValue Result;
         if (argumentCount > 2)
         {
            Result = FormulaNode.EvaluateReference(tokens, context, options, cell, out f1, out f2, out arrValue, TFlxFormulaErrorValue.ErrNA, true);
            if (Result != Correct) return Result;

            if (f1 != null)
            {
               // Corners on different sheets or workbooks give ErrValue here, where MatchFunction
               // gives ErrRef.
               if (!ReferenceEquals(f1.Workbook, f2.Workbook) || f1.Sheet != f2.Sheet) return TFlxFormulaErrorValue.ErrValue; //3d reference.
            }
         }

         global::CellReference f1h = null;
         global::CellReference f2h = null;
         object[,] arrh = null;
         Result = FormulaNode.EvaluateReference(tokens, context, options, cell, out f1h, out f2h, out arrh, TFlxFormulaErrorValue.ErrNA, true);
         if (Result != Correct) return Result;

         if (f1h != null)
         {
            if (!ReferenceEquals(f1h.Workbook, f2h.Workbook) || f1h.Sheet != f2h.Sheet) return TFlxFormulaErrorValue.ErrValue; //3d reference.
         }

         if (argumentCount <= 2)//With only 2 arguments we need to make a guess about the vertical / horizontal range.
         {
            SplitLookupArray(ref arrh, ref arrValue);
            SplitLookupRange(ref f1h, ref f2h, ref f1, ref f2);
         }

         object what = tokens.EvaluateValue(context, options, cell);
         if (what is FlexCel.Core.TFlxFormulaErrorValue) return what;

         object huge = null;
         if (arrh != null)
         {
            // Match type 1 asks for the approximate position. The range search passes exact true,
            // which only skips FindPosition's rejection of two-dimensional ranges.
            huge = MatchFunction.FindPositionArray(arrh, what, 1);
         }
         else
         {
            huge = MatchFunction.FindPosition(f1h.Workbook, f1h.Sheet, f1h.Row, f1h.Col, f2h.Row, f2h.Col, what, 1, options, cell, true);
         }

         if (huge is FlexCel.Core.TFlxFormulaErrorValue) return huge;
         if (!(huge is int)) return TFlxFormulaErrorValue.ErrValue;
         // Both searches return a 1-based position, so subtracting 1 gives the zero-based offset
         // into the result vector.
         int row = (int)(huge) - 1;

         bool vertical;
         int length;
         // For an array result, a single row is read along its columns, and that case is flagged
         // as vertical. A single column of several rows is read down its rows, and any other shape
         // gives ErrNA. For example, a 1×5 array with position 3 returns arrValue[0, 2].
         if (arrValue != null)
         {
            vertical = false;
            length = arrValue.GetLength(0);
            if (length <= 1)
            {
               length = arrValue.GetLength(1);
               vertical = true;
            }
            else if (arrValue.GetLength(1) != 1) return TFlxFormulaErrorValue.ErrNA;

            if (row < 0 || row >= length) return TFlxFormulaErrorValue.ErrNA;
            if (vertical) return arrValue[0, row];
            return arrValue[row, 0];
         }
         else
         {
			  int top = f1.Row;
			  int left = f1.Col;
			  // A single-row range moves right by the offset and a single-column range moves down.
			  // A two-dimensional result range gives ErrNA.
			  if (f1.Row == f2.Row) left += row; else if (f1.Col == f2.Col) top += row; else return TFlxFormulaErrorValue.ErrNA;
			  return f1.Workbook.EvaluateCell(f1.Sheet, top, left, options, cell);
         }
      }

      /// <summary>
      /// When the lookup array is at least as tall as it is wide, the first column becomes the
      /// lookup vector and the last column the result; otherwise the first and last rows are used.
      /// Both come out as 1×n arrays. Example: a 3×2 array gives the lookup from column 0 and the
      /// result from column 1, each 1×3. A square array is split by columns.
      /// </summary>
      private static void SplitLookupArray(ref object[,] arrh, ref object[,] arrValue)
      {
         //Reduces a range with multiple columns or rows to its first one, and returns the last one as the result vector.
         if (arrh == null) return;
         bool vertical = false;
         int max = arrh.GetLength(0);
         if (max >= arrh.GetLength(1)) { max = arrh.GetLength(1); vertical = true; }
         object[,] tmpArrh = new object[1, arrh.GetLength(vertical ? 0 : 1)];
         arrValue = new object[1, arrh.GetLength(vertical ? 0 : 1)];
         if (vertical)
         {
            for (int i = 0; i < arrh.GetLength(vertical ? 0 : 1); i++)
            {
               tmpArrh[0, i] = arrh[i, 0];
               arrValue[0, i] = arrh[i, max - 1];
            }
         }
         else
         {
            for (int i = 0; i < arrh.GetLength(vertical ? 0 : 1); i++)
            {
               tmpArrh[0, i] = arrh[0, i];
               arrValue[0, i] = arrh[max - 1, i];
            }
         }
         arrh = tmpArrh;
      }

      private static void SplitLookupRange(ref global::CellReference f1h, ref global::CellReference f2h, ref global::CellReference f1, ref global::CellReference f2)
      {
         //Reduces a range with multiple columns or rows to its first one, and returns the last one as the result range.
         if (f1h == null) return;

         // Uses the same choice as SplitLookupArray but with corner distances: height at least
         // width keeps the last column as the result and narrows the lookup to the first column.
         // f2h is changed in place, so the CellReference object from EvaluateReference is altered.
         if (Math.Abs(f2h.Row - f1h.Row) >= Math.Abs(f2h.Col - f1h.Col))
         {
            f1 = new global::CellReference(f1h.Workbook, f1h.WorkbookName, f1h.Sheet, f1h.Row, f2h.Col);
            f2 = new global::CellReference(f1h.Workbook, f1h.WorkbookName, f1h.Sheet, f2h.Row, f2h.Col);
            f2h.Col = f1h.Col;
         }
         else
         {
            f1 = new global::CellReference(f1h.Workbook, f1h.WorkbookName, f1h.Sheet, f2h.Row, f1h.Col);
            f2 = new global::CellReference(f1h.Workbook, f1h.WorkbookName, f1h.Sheet, f2h.Row, f2h.Col);
            f2h.Row = f1h.Row;
         }
      }
   }
}
