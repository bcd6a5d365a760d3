/*
 * Picks a cell, a row, a column or a whole area out of a reference or array using 1-based row and
 * column numbers and an optional area number. Evaluate returns values. EvaluateErrorCheck asks for
 * a reference result, either a CellReference or a two-element corner array, and rejects array
 * input. Arguments are read as area, column, row, then the reference. A missing row or column
 * stays -1, and 0 keeps the whole row or column.
 */
using FlexCel.Core;

namespace Support
{
   internal class OffsetFunction2: DependentFunction
   {
      private const TFlxFormulaErrorValue Correct = (TFlxFormulaErrorValue)255;

      internal OffsetFunction2(int id, FontIndex name, ParseContext group): base(id, name, group){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         return EvaluateArea(tokens, context, stack, options, ref cell, false);
      }

      internal override object EvaluateErrorCheck(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell)
      {
         return EvaluateArea(tokens, context, ArgumentKinds.Reference, options, ref cell, true);
      }

      private object EvaluateArea(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, ref CellInfo cellInfo, bool asReference)
      {
         int area = 1;
         if (argumentCount > 3)
         {
            object tmpArea = tokens.EvaluateValue(context, options, cellInfo);
            if (tmpArea is FlexCel.Core.TFlxFormulaErrorValue) return tmpArea;
            if (!FormulaNode.TryConvertToNonNegativeInt(tmpArea, out area, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
         }

         int offsetColumn = -1;
         if (argumentCount > 2)
         {
            object tmpOfsC = tokens.EvaluateValue(context, options, cellInfo);
            if (tmpOfsC is FlexCel.Core.TFlxFormulaErrorValue) return tmpOfsC;
            if (!FormulaNode.TryConvertToNonNegativeInt(tmpOfsC, out offsetColumn, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
         }

         // The row is always read. A MissingArgument leaves it at -1.
         int offsetRow = -1;
         {
            object tmpOfsR = tokens.EvaluateValue(context, options, cellInfo);
            if (tmpOfsR is FlexCel.Core.TFlxFormulaErrorValue) return tmpOfsR;
            if (!(tmpOfsR is MissingArgument))
               if (!FormulaNode.TryConvertToNonNegativeInt(tmpOfsR, out offsetRow, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
         }

         AreaCollection al;
         object[,] arrValue;
         TFlxFormulaErrorValue Result = FormulaNode.EvaluateReference(tokens, context, options, cellInfo, out al, out arrValue, TFlxFormulaErrorValue.ErrRef, true);
         if (Result != Correct) return Result;

         // Array input with a row given but no column (or column 0) returns that whole row as a
         // 1×n array. With neither given, it returns the first column. For example, a 3×2 array
         // with row 2 and column 2 returns arrValue[1, 1].
         if (arrValue != null)
         {
            if (area != 1 || asReference) return TFlxFormulaErrorValue.ErrRef;
            if (offsetColumn <= 0)
            {
               if (offsetRow <= 0) offsetColumn = 1;
               else return GetRow(arrValue, offsetRow);
            }
            if (offsetRow <= 0) return GetColumn(arrValue, offsetColumn);
            if (offsetRow > arrValue.GetLength(0)) return TFlxFormulaErrorValue.ErrRef;
            if (offsetColumn > arrValue.GetLength(1)) return TFlxFormulaErrorValue.ErrRef;

            return arrValue[offsetRow - 1, offsetColumn - 1];
         }

         // Area numbers count from the end of al: area n reads al[Count - n], so with three areas,
         // area 1 reads al[2].
         if (area < 1 || area > al.Count) return TFlxFormulaErrorValue.ErrRef;
         area = al.Count - area;

         global::CellReference f1 = al[area][0];
         global::CellReference f2 = al[area][1];

         if (!ReferenceEquals(f1.Workbook, f2.Workbook) || f1.Sheet != f2.Sheet) return TFlxFormulaErrorValue.ErrRef; //3d reference.

         // With no column given, a one-row area treats the row number as the column, so row 3 on a
         // 1×5 area reads column 3 of its only row. A one-column area uses column 1. A wider and
         // taller area, or a missing row on a one-row area, gives ErrRef.
         if (offsetColumn < 0)
         {
            if (f1.Col != f2.Col)
            {
               if (f1.Row != f2.Row || offsetRow < 0) return TFlxFormulaErrorValue.ErrRef;
               offsetColumn = offsetRow;
               offsetRow = 1;
            }
            else offsetColumn = 1;
         }

         // A missing row from here on means all rows, the same as 0.
         if (offsetRow < 0) offsetRow = 0;

         // Numbers past the area's height or width give ErrRef, while 0 passes.
         if (offsetRow > f2.Row - f1.Row + 1) return TFlxFormulaErrorValue.ErrRef;
         if (offsetColumn > f2.Col - f1.Col + 1) return TFlxFormulaErrorValue.ErrRef;

         if (offsetRow > 0 && offsetColumn > 0)
         {
            int newTop = f1.Row + offsetRow - 1;
            int newLeft = f1.Col + offsetColumn - 1;
            if (asReference) return new global::CellReference(f1.Workbook, f1.Sheet, newTop, newLeft);
            return f1.Workbook.EvaluateCell(f1.Sheet, newTop, newLeft, options, cellInfo);
         }

         // A positive number collapses the area to that single row or column. f1 and f2 are the
         // CellReference objects held in al and are changed in place.
         if (offsetRow > 0)
         {
            int newTop = f1.Row + offsetRow - 1;
            f1.Row = newTop;
            f2.Row = newTop;
         }
         if (offsetColumn > 0)
         {
            int newLeft = f1.Col + offsetColumn - 1;
            f1.Col = newLeft;
            f2.Col = newLeft;
         }
         if (asReference) return new global::CellReference[2] { f1, f2 };

         return stack.EvaluateRange(context, f1.Sheet, f2.Sheet, f1.Row, f1.Col, f2.Row, f2.Col, options, cellInfo);
      }

      /// <summary>
      /// Copies the 1-based row into a 1×n array. result.Length equals the column count because the
      /// array has one row.
      /// </summary>
      private object GetRow(object[,] arrValue, int offsetRow)
      {
         if (offsetRow > arrValue.GetLength(0)) return TFlxFormulaErrorValue.ErrRef;
         object[,] result = new object[1, arrValue.GetLength(1)];
         for (int i = 0; i < result.Length; i++)
         {
            result[0, i] = arrValue[offsetRow - 1, i];
         }
         return result;
      }

      /// <summary>
      /// Copies the 1-based column into an n×1 array. result.Length equals the row count because
      /// the array has one column.
      /// </summary>
      private object GetColumn(object[,] arrValue, int offsetColumn)
      {
         if (offsetColumn > arrValue.GetLength(1)) return TFlxFormulaErrorValue.ErrRef;
         object[,] result = new object[arrValue.GetLength(0), 1];
         for (int i = 0; i < result.Length; i++)
         {
            result[i, 0] = arrValue[i, offsetColumn - 1];
         }
         return result;
      }

   }
}
