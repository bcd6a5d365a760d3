/*
 * Reads the function number of an aggregate first, then hands the data arguments to
 * DispatchAggregate with cloned options that ignore subtotals, so the caller's options stay
 * unchanged.
 */
using FlexCel.Core;

namespace Support
{
   internal sealed class AggregateFunction2: AggregateFunctionBase
   {
      internal AggregateFunction2(int id, FontIndex name, ParseContext group): base(id, name, group, 1, false, false){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         int pos = tokens.GetPosition();
         // ExecuteLast runs once per data argument so that EvaluateValue below reads the function
         // number. SetPosition later rewinds so the dispatch reads the data.
         for (int i = StartIndex; i < argumentCount; i++)
         {
            tokens.ExecuteLast();
         }

         //Discover the value we want
         object tmpVal = tokens.EvaluateValue(context, options, cell);
         if (tmpVal is FlexCel.Core.TFlxFormulaErrorValue) return tmpVal;
         if (!FormulaNode.TryConvertToNonNegativeInt(tmpVal, out int val, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;

         //Discover the input values
         tokens.SetPosition(pos);
         EvalOptions grouping = options.Clone();
         grouping.IgnoreSubtotals = true;
         grouping.ignoreHidden = false;
         
         if (val > 100) //Values above 100 also ignore hidden rows.
         {
            val -= 100;
            grouping.ignoreHidden = true;
         }

         // After the subtraction, 109 runs function 9 while ignoring hidden rows. Numbers 12 to
         // 100 and 112 upward give ErrValue, and 0 reaches the dispatch default.
         if (val > 11) return TFlxFormulaErrorValue.ErrValue;
         return DispatchAggregate(tokens, context, options, ref cell, val, grouping);
      }
   }
}
