using FlexCel.Core;

namespace Support
{
   internal sealed class AggregateFunction2: AggregateFunctionBase
   {
      internal AggregateFunction2(int id, FontIndex name, ParseContext group): base(id, name, group, 1, false, false){}

      internal override object Evaluate(ParsedTokens stack, EvalContext exp, EvalStack curContext, EvalOptions ctx, CellInfo opCache)
      {
         int pos = stack.GetPosition();
         for (int i = StartIndex; i < argumentCount; i++)
         {
            stack.ExecuteLast();
         }

         //Discover the value we want
         object tmpVal = stack.EvaluateValue(exp, ctx, opCache);
         if (tmpVal is FlexCel.Core.TFlxFormulaErrorValue) return tmpVal;
         if (!FormulaNode.TryConvertToNonNegativeInt(tmpVal, out int val, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;

         //Discover the input values
         stack.SetPosition(pos);
         EvalOptions grouping = ctx.Clone();
         grouping.IgnoreSubtotals = true;
         grouping.ignoreHidden = false;
         
         if (val > 100) //Values above 100 also ignore hidden rows.
         {
            val -= 100;
            grouping.ignoreHidden = true;
         }

         if (val > 11) return TFlxFormulaErrorValue.ErrValue;
         return DispatchAggregate(stack, exp, ctx, ref opCache, val, grouping);
      }
   }
}
