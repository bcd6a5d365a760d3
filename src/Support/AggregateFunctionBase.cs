using FlexCel.Core;

namespace Support
{
   internal class AggregateFunctionBase: AggregateFunction
   {
      internal AggregateFunctionBase(int id, FontIndex name, ParseContext group,int nParam,bool needref, bool hrefs): base(id, name, group, nParam, needref, hrefs){}

      protected object DispatchAggregate(ParsedTokens stack, EvalContext exp, EvalOptions ctx, ref CellInfo opCache, int functionNumber, EvalOptions er)
      {
         object o = null;

         switch (functionNumber)
         {
            case 1:
               o = EvaluateMeanOrCount(stack, exp, CountAKind.Numbers, er, opCache, false);
               RemoveRemainingArguments(stack);
               return o;

            case 2:
               o = EvaluateMeanOrCount(stack, exp, CountNumbersFunction.Instance, er, opCache, true);
               RemoveRemainingArguments(stack);
               return o;

            case 3:
               o = EvaluateMeanOrCount(stack, exp, CountCellsFunction.Instance, er, opCache, true);
               RemoveRemainingArguments(stack);
               return o;

            case 4:
               o = base.Evaluate(stack, exp, MaximumFunction.Instance, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 5:
               o = base.Evaluate(stack, exp, MinimumFunction.Instance, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 6:
               o = base.Evaluate(stack, exp, ProductFunction.Instance, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 7:
               o = DeviationFunctionBase.ComputeDeviation(argumentCount-StartIndex, false, 1, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 8:
               o = DeviationFunctionBase.ComputeDeviation(argumentCount-StartIndex, false, 0, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 9:
               o = base.Evaluate(stack, exp, SumFunction.Instance, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 10:
               o = VarianceFunction.ComputeVariance(argumentCount, StartIndex, false, false, 1, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 11:
               o = VarianceFunction.ComputeVariance(argumentCount, StartIndex, false, false, 0, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 12:
               o = Median.ComputeMedian(stack, exp, argumentCount-StartIndex, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 13:
               o = Mode.ComputeMode(argumentCount-StartIndex, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 14:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = KthValueFunctionBase.Calc(true, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 15:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = KthValueFunctionBase.Calc(false, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 16:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(false, false, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 17:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(true, false, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 18:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(false, true, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            case 19:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(true, true, stack, exp, er, opCache);
               RemoveRemainingArguments(stack);
               return o;

            default:
               exp.AddUnsupported(TUnsupportedFormulaErrorType.FunctionalityNotImplemented, Location.Name);
               return TFlxFormulaErrorValue.ErrValue;
         }
      }

      private void RemoveRemainingArguments(ParsedTokens stack)
      {
         for (int i = 0; i < StartIndex; i++)
		 {
			 stack.ExecuteLast();
		 }
      }

      internal override void CalcOneParam(double value, ref double result, bool first, EvalStack kind)
      {
         if (ReferenceEquals(kind, MaximumFunction.Instance))
         {
            if (first || value > result) result = value;
            return;
         }
         if (ReferenceEquals(kind, MinimumFunction.Instance))
         {
            if (first || value < result) result = value;
            return;
         }
         if (ReferenceEquals(kind, SumFunction.Instance))
         {
            result = result + value;
            return;
         }
         if (ReferenceEquals(kind, ProductFunction.Instance))
         {
            if (first) {result = value; return;}
            result = result * value;
            return;
         }
      }
   }
}
