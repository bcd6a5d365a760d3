/*
 * Computes a percent rank. It reads the optional order (default 3), then the value to rank, then
 * passes the remaining argument through a PercentRankFunction built around that value, and asks
 * the resulting PercentRankState for the rank.
 */
using FlexCel.Core;

namespace Support
{
   internal sealed class CriteriaFunction: DependentFunction
   {
      internal CriteriaFunction(int id, FontIndex name, ParseContext group): base(id, name, group){}

      internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
      {
         int order = 3;
         if (argumentCount > 2)
         {
            object tmpOrder = tokens.EvaluateValue(context, options, cell);
            if (tmpOrder is FlexCel.Core.TFlxFormulaErrorValue) return tmpOrder;
            if (!FormulaNode.TryConvertToInt(tmpOrder, out order, out TFlxFormulaErrorValue RetApplyFun)) return RetApplyFun;
            // An order of 0 or a negative order gives ErrNum. A non-integer order has already
            // failed with the conversion error.
            if (order < 1) return TFlxFormulaErrorValue.ErrNum;
         }

         object tmpdc = tokens.EvaluateValue(context, options, cell);
         if (tmpdc is FlexCel.Core.TFlxFormulaErrorValue) return tmpdc;
         if (!FormulaNode.TryParseDouble(tmpdc, out double dc)) return TFlxFormulaErrorValue.ErrValue;

         return ComputeRank(dc, order, tokens, context, new PercentRankFunction(dc), options, cell);
      }

      private object ComputeRank(double dc, double order, ParsedTokens tokens, EvalContext context, PercentRankFunction rankFunction, EvalOptions options, CellInfo cellInfo)
      {
         // rankFunction is handed to EvaluateValue to collect the values. An array result is then
         // passed through rankFunction.EvaluateArray before being checked.
         object oForLimitValues = tokens.EvaluateValue(context, rankFunction, options, cellInfo);
         object[,] forlimit = oForLimitValues as object[,];
         if (forlimit != null) oForLimitValues = rankFunction.EvaluateArray(forlimit);
         if (oForLimitValues is FlexCel.Core.TFlxFormulaErrorValue) return oForLimitValues;

         if (oForLimitValues != null)
         {
            // Any non-null result other than a PercentRankState gives ErrNA. A null result yields
            // 0 below.
            if (!(oForLimitValues is PercentRankState limitValues)) return TFlxFormulaErrorValue.ErrNA;
            return limitValues.ComputePercentRank(dc, order);
         }
         return 0;
      }
   }
}
