/*
 * Computes a rank-style position of a number within one or more referenced areas. It reads the
 * optional direction, then the areas, then the number. CountMatchingCells walks every numeric cell
 * of each two-corner area and increments a shared pos for each value on the chosen side of the
 * number. The result is that 1-based pos when the number occurs at least once, and ErrNA
 * otherwise.
 */
using FlexCel.Core;

namespace Support
{
   internal sealed class CountIfFunction: DependentFunction
   {
      /// <summary>
      /// This is the sentinel that EvaluateReference returns on success. Any other value is an
      /// error and is returned unchanged.
      /// </summary>
      private const TFlxFormulaErrorValue Correct = (TFlxFormulaErrorValue)255;

      internal CountIfFunction(int id, FontIndex name, ParseContext group): base(id, name, group){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         int k = 0;
         if (argumentCount > 2)
         {
            object tmpk = tokens.EvaluateValue(context, options, cell);
            if (tmpk is FlexCel.Core.TFlxFormulaErrorValue) return tmpk;
            if (!FormulaNode.TryConvertToInt(tmpk, out k, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
         }

         AreaCollection al;
         object[,] arrValue;
         TFlxFormulaErrorValue Result = FormulaNode.EvaluateReference(tokens, context, options, cell, out al, out arrValue, TFlxFormulaErrorValue.ErrNA, false);
         if (Result != Correct) return Result;

         // A reference that yields no areas is rejected with ErrRef.
         if (al == null) return TFlxFormulaErrorValue.ErrRef;

         object objValue = tokens.EvaluateValue(context, options, cell);
         if (objValue is FlexCel.Core.TFlxFormulaErrorValue) return objValue;

         if (!FormulaNode.TryParseDouble(objValue, out double value)) return TFlxFormulaErrorValue.ErrValue;

         bool found = false;
         int pos = 1;
         for (int i = 0; i < al.Count; i++)
         {
            global::CellReference[] f = al[i];
            // Only two-corner areas are counted and others are skipped. Corners in different
            // workbooks give ErrRef.
            if (f.Length == 2)
            {
               if (!ReferenceEquals(f[0].Workbook, f[1].Workbook)) return TFlxFormulaErrorValue.ErrRef; //3d reference.
               CountMatchingCells(f[0].Workbook, f[0].Sheet, f[1].Sheet, f[0].Row, f[0].Col, f[1].Row, f[1].Col, value, k, options, cell, ref found, ref pos);
            }
         }
         if (found) return pos;
         return TFlxFormulaErrorValue.ErrNA;
      }

      /// <summary>
      /// found and pos are passed by ref, so several areas add to one count. Equal cells set found
      /// but never move pos. With direction 0, cells greater than value add 1; with any other
      /// direction, cells less than value add 1. Example with direction 0 over 5, 3, 8, 3 and value
      /// 3: pos goes 1, 2, 3, found is true, and the result is 3.
      /// </summary>
      internal static void CountMatchingCells(ExcelFile sheet, int x1, int x2, int r1, int c1, int r2, int c2, double value, int direction, EvalOptions options, CellInfo cellInfo, ref bool found, ref int pos)
      {
         FormulaNode.NormalizeRanges(ref x1, ref x2, ref r1, ref c1, ref r2, ref c2);

         for (int i = x1; i <= x2; i++)
         {
            int last_row = sheet.GetRowCount(i);
            for (int r = r1; r <= r2; r++)
            {
               // Rows past GetRowCount for the sheet are not scanned, so the loop stops there.
               if (r > last_row) break;
               // Walks column indexes from the one ColToIndex gives for c2 down to 1, right to
               // left. Column 0 or a column past c2 is skipped, and the first column left of c1
               // ends the row.
               for (int c = sheet.ColToIndex(i, r, c2); c > 0; c--)
               {
                  int c_i = sheet.ColFromIndex(i, r, c);
                  if (c_i > c2 || c_i == 0) continue;
                  if (c_i < c1) break;

                  object o1 = FormulaNode.ConvertToAllowedObject(sheet.EvaluateCell(i, r, c_i, options, cellInfo));
                  // Anything that is not a double after conversion is skipped; only doubles are
                  // compared.
                  if (!(o1 is double)) continue;

                  double d1 = (double)(o1);

                  if (d1 == value)
                  {
                     found = true;
                     continue;
                  }
                  if (d1 < value && direction != 0) pos++;
                  if (d1 > value && direction == 0) pos++;
               }
            }
         }
      }
   }
}
