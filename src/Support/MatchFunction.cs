/*
 * Finds the 1-based position of a value in a single row or column, either in a sheet range
 * (FindPosition) or an in-memory array (FindPositionArray). Match type 0 asks for an equal value,
 * and positive or negative types ask for the approximate position. Evaluate reads the match type,
 * the lookup reference and the value, in that order. When the value or the match type is an array,
 * it searches once per element and returns an array of positions, unwrapped when it holds one
 * cell. IndexFunction reuses both search methods.
 */
using FlexCel.Core;

namespace Support
{
   internal class MatchFunction: DependentFunction
   {
      private const TFlxFormulaErrorValue Correct = (TFlxFormulaErrorValue)255;

      internal MatchFunction(int id, FontIndex name, ParseContext group): base(id, name, group){}

      /// <summary>
      /// Only called with an error value. An ErrValue in the match-type argument is reported as
      /// ErrRef, and other errors pass unchanged.
      /// </summary>
      private static object MapValueError(object value)
      {
         if ((TFlxFormulaErrorValue)value == TFlxFormulaErrorValue.ErrValue) return TFlxFormulaErrorValue.ErrRef;
         return value;
      }

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         // The match type is 1 when only two arguments are given.
         int huge = 1;
         object[,] howhuge = null;
         object[,] foundValues = null;

			bool foundIsArray = false;

         if (argumentCount > 2)
         {
            object tmphowhuge = tokens.EvaluateValue(context, options, cell);
            if (tmphowhuge is FlexCel.Core.TFlxFormulaErrorValue) return MapValueError(tmphowhuge);

            foundIsArray = FormulaNode.TryGetArray(tmphowhuge, out howhuge);
            if (!foundIsArray)
            {
               if (!FormulaNode.TryConvertToInt(tmphowhuge, out huge, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
            }
         }

         global::CellReference f1 = null;
         global::CellReference f2 = null;
         object[,] arrValue = null;
         TFlxFormulaErrorValue Result = FormulaNode.EvaluateReference(tokens, context, options, cell, out f1, out f2, out arrValue, TFlxFormulaErrorValue.ErrNA, true);
         if (Result != Correct) return Result;

         if (f1 != null)
         {
            if (!ReferenceEquals(f1.Workbook, f2.Workbook) || f1.Sheet != f2.Sheet) return TFlxFormulaErrorValue.ErrRef; //3d reference.
         }

         object what = tokens.EvaluateValue(context, options, cell);
         if (what is FlexCel.Core.TFlxFormulaErrorValue) return what;

         object foundValue;
         if (FormulaNode.TryGetArray(what, out foundValues) || howhuge != null) //Lookup values
         {
            // Scalars are wrapped into arrays so both sides can be indexed per cell. Mismatched
            // shapes give ErrNA.
            FormulaNode.EnsureArray(ref howhuge, huge);
            FormulaNode.EnsureArray(ref foundValues, what);

            if (!FormulaNode.AreSizesCompatible(foundValues, howhuge)) return TFlxFormulaErrorValue.ErrNA;

            object[,] result = FormulaNode.CreateResultArray(foundValues, howhuge);

            if (arrValue != null)
            {
               for (int r = 0; r < result.GetLength(0); r++)
               {
                  for (int c = 0; c < result.GetLength(1); c++)
                  {
                     foundValue = FormulaNode.GetCellValue(foundValues, r, c);
                     // An error in one element goes into that result cell only, so the other
                     // elements are still computed.
                     if (foundValue is FlexCel.Core.TFlxFormulaErrorValue) {result[r, c] = foundValue; continue;}

                     object tmpHuge = FormulaNode.GetCellValue(howhuge, r, c);
                     if (tmpHuge is FlexCel.Core.TFlxFormulaErrorValue) {result[r,c] = tmpHuge; continue;}
                     if (!FormulaNode.TryConvertToInt(tmpHuge, out huge, out TFlxFormulaErrorValue RetApplyFun)) {result[r,c] = RetApplyFun; continue; }

                     result[r, c] = FormulaNode.ConvertToAllowedObject(FindPositionArray(arrValue, foundValue, huge));
                  }
               }
            }
            else
            {
               for (int r = 0; r < result.GetLength(0); r++)
               {
                  for (int c = 0; c < result.GetLength(1); c++)
                  {
                     foundValue = FormulaNode.GetCellValue(foundValues, r, c);
                     if (foundValue is FlexCel.Core.TFlxFormulaErrorValue) {result[r, c] = foundValue; continue;}

                     object tmpHuge = FormulaNode.GetCellValue(howhuge, r, c);
                     if (tmpHuge is FlexCel.Core.TFlxFormulaErrorValue) {result[r,c] = tmpHuge; continue;}
                     if (!FormulaNode.TryConvertToInt(tmpHuge, out huge, out TFlxFormulaErrorValue RetApplyFun)) {result[r,c] = RetApplyFun; continue; }

                     // Passes exact false, so a two-dimensional lookup range gives ErrNA in every
                     // element.
                     result[r, c] = FormulaNode.ConvertToAllowedObject(FindPosition(f1.Workbook, f1.Sheet, f1.Row, f1.Col, f2.Row, f2.Col, foundValue, huge, options, cell, false));
                  }
               }
            }
            return FormulaNode.UnwrapSingleCell(result);
         }

         if (arrValue != null)
         {
            return FindPositionArray(arrValue, what, huge);
         }
         return FindPosition(f1.Workbook, f1.Sheet, f1.Row, f1.Col, f2.Row, f2.Col, what, huge, options, cell, false);
      }


      /// <summary>
      /// The sheet indexes are not used here, so dummies satisfy NormalizeRanges. Cells are scanned
      /// in order along the longer side, and blanks and comparisons that do not yield an int are
      /// skipped. retVal tracks the last position that did not end the scan. A positive type stops
      /// at the first positive comparison and a negative type at the first negative one, returning
      /// that earlier position. Example with match type 1 and comparisons negative, negative,
      /// positive: the result is 2.
      /// </summary>
      internal static object FindPosition(ExcelFile xls, int indexSheet, int r1, int c1, int r2, int c2, object value, int matchType, EvalOptions options, CellInfo cellInfo, bool exact)
      {
         int tmp1 = 0;
         int tmp2 = 0;
         FormulaNode.NormalizeRanges(ref tmp1, ref tmp2, ref r1, ref c1, ref r2, ref c2);

         // exact only controls this check. Callers that already know the area is a vector pass
         // true.
         if (!exact && r1 != r2 && c1 != c2) return TFlxFormulaErrorValue.ErrNA;

         bool vertical = r2 - r1 >= c2 - c1; //Ranges with the same height and width are treated as vertical.
         int begin = vertical ? r1 : c1;
         int end = vertical ? r2 : c2;

         if (begin-1 > end)
         {
            return TFlxFormulaErrorValue.ErrRef; 
         }

         int retVal = 0;
         for (int i = begin; i <= end; i++)
         {
            object o1 = vertical ? xls.EvaluateCell(indexSheet, i, c1, options, cellInfo) : xls.EvaluateCell(indexSheet, r1, i, options, cellInfo); if (o1 == null) continue;
            // The last argument is true only for match type 0.
            object c = FormulaNode.CompareValuesOptionalCase(o1, value, matchType == 0);
            if (c is int)
            {
               int r = (int)(c);
               // Match type 0 returns on the first equal cell. Any other comparison just updates
               // retVal, which the final check ignores for type 0.
               if (r == 0 && matchType == 0) return i - begin + 1;
               if ((matchType > 0 && r > 0) || (matchType < 0 && r < 0))
               {
                  if (retVal > 0) return retVal;
                  return TFlxFormulaErrorValue.ErrNA;
               }
               retVal = i - begin + 1;
            }
         }
         // When the scan runs to the end, the last remembered cell must also be of the same type
         // as the value; otherwise the result is ErrNA.
         if (retVal > 0 && matchType != 0)
         {
            object o1 = vertical ? xls.EvaluateCell(indexSheet, r1 + retVal - 1, c1, options, cellInfo) : xls.EvaluateCell(indexSheet, r1, c1 + retVal - 1, options, cellInfo);
            bool match = FormulaNode.AreSameType(o1, value);
            if (match) return retVal;
         }
         return TFlxFormulaErrorValue.ErrNA;
      }

      /// <summary>
      /// Applies the same rules as FindPosition to an array. With more than one row it walks down
      /// column 0; otherwise it walks row 0. A two-dimensional array gives ErrNA. On a stopping
      /// comparison at zero-based i it returns i, which is the previous 1-based position, or ErrNA
      /// when the first element stops. If nothing stops an approximate type, the length (the last
      /// position) is returned with no type check, and an empty array gives ErrNA.
      /// </summary>
      internal static object FindPositionArray(object[,] lookup_array, object value, int match_type)
      {
         if (lookup_array.GetLength(0) > 1 && lookup_array.GetLength(1) > 1) return TFlxFormulaErrorValue.ErrNA;
         int index = lookup_array.GetLength(0) > 1 ? 0 : 1;

         for (int i = 0; i < lookup_array.GetLength(index); i++)
         {
            object c = index == 0 ? FormulaNode.CompareValuesOptionalCase(lookup_array[i, 0], value, match_type == 0) : FormulaNode.CompareValuesOptionalCase(lookup_array[0, i], value, match_type == 0);
            if (c is int)
            {
               int r = (int)(c);
               if (r == 0 && match_type == 0) return i + 1;
               if ((match_type > 0 && r > 0) || (match_type < 0 && r < 0))
               {
                  if (i > 0) return i;
                  return TFlxFormulaErrorValue.ErrNA;
               }
            }
         }
         if (match_type != 0 && lookup_array.GetLength(index) > 0) return lookup_array.GetLength(index);
         return TFlxFormulaErrorValue.ErrNA;
      }
   }
}
