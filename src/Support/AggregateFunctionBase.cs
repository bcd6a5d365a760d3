/*
 * Holds the common machinery for aggregate formulas. DispatchAggregate maps a function number from
 * 1 to 19 to a specialised calculation run with the aggregate options, and after each calculation
 * it calls ExecuteLast StartIndex times through RemoveRemainingArguments. CalcOneParam folds one
 * value into a running result, chosen by which singleton instance arrives as kind. These are the
 * same instances passed to base.Evaluate for maximum, minimum, product and sum.
 */
using FlexCel.Core;

namespace Support
{
   internal class AggregateFunctionBase: AggregateFunction
   {
      internal AggregateFunctionBase(int id, FontIndex name, ParseContext group,int nParam,bool needref, bool hrefs): base(id, name, group, nParam, needref, hrefs){}

      /// <summary>
      /// Calculations that take a count receive argumentCount - StartIndex, or both numbers
      /// separately in cases 10 and 11. Every case uses aggregateOptions, and the options parameter
      /// is not read here.
      /// </summary>
      protected object DispatchAggregate(ParsedTokens tokens, EvalContext context, EvalOptions options, ref CellInfo cellInfo, int functionNumber, EvalOptions aggregateOptions)
      {
         object o = null;

         switch (functionNumber)
         {
            // Case 1 passes CountAKind.Numbers and false as the last flag, while cases 2 and 3
            // pass their own singleton instances and true.
            case 1:
               o = EvaluateMeanOrCount(tokens, context, CountAKind.Numbers, aggregateOptions, cellInfo, false);
               RemoveRemainingArguments(tokens);
               return o;

            case 2:
               o = EvaluateMeanOrCount(tokens, context, CountNumbersFunction.Instance, aggregateOptions, cellInfo, true);
               RemoveRemainingArguments(tokens);
               return o;

            case 3:
               o = EvaluateMeanOrCount(tokens, context, CountCellsFunction.Instance, aggregateOptions, cellInfo, true);
               RemoveRemainingArguments(tokens);
               return o;

            case 4:
               o = base.Evaluate(tokens, context, MaximumFunction.Instance, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 5:
               o = base.Evaluate(tokens, context, MinimumFunction.Instance, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 6:
               o = base.Evaluate(tokens, context, ProductFunction.Instance, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 7:
               // Cases 7 and 8 differ only in the third argument, 1 against 0. Cases 10 and 11
               // differ in the same way.
               o = DeviationFunctionBase.ComputeDeviation(argumentCount-StartIndex, false, 1, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 8:
               o = DeviationFunctionBase.ComputeDeviation(argumentCount-StartIndex, false, 0, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 9:
               o = base.Evaluate(tokens, context, SumFunction.Instance, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 10:
               o = VarianceFunction.ComputeVariance(argumentCount, StartIndex, false, false, 1, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 11:
               o = VarianceFunction.ComputeVariance(argumentCount, StartIndex, false, false, 0, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 12:
               o = Median.ComputeMedian(tokens, context, argumentCount-StartIndex, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 13:
               o = Mode.ComputeMode(argumentCount-StartIndex, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 14:
               // Cases 14 to 19 need exactly two arguments after StartIndex. For example,
               // argumentCount 4 with StartIndex 1 leaves three arguments and gives ErrValue.
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               // Cases 14 and 15 call the same helper, with true and false respectively.
               o = KthValueFunctionBase.Calc(true, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 15:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = KthValueFunctionBase.Calc(false, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 16:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               // Cases 16 to 19 cover the four combinations of the two flags in the order
               // (false,false), (true,false), (false,true), (true,true).
               o = Quartile.ComputeQuartile(false, false, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 17:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(true, false, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 18:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(false, true, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            case 19:
               if (argumentCount - StartIndex != 2) return TFlxFormulaErrorValue.ErrValue;
               o = Quartile.ComputeQuartile(true, true, tokens, context, aggregateOptions, cellInfo);
               RemoveRemainingArguments(tokens);
               return o;

            // Any other number, including 0 or a negative one, records an
            // unimplemented-functionality entry under this function's name and yields ErrValue.
            default:
               context.AddUnsupported(TUnsupportedFormulaErrorType.FunctionalityNotImplemented, Location.Name);
               return TFlxFormulaErrorValue.ErrValue;
         }
      }

      /// <summary>
      /// Calls ExecuteLast StartIndex times. With StartIndex 0 it does nothing.
      /// </summary>
      private void RemoveRemainingArguments(ParsedTokens tokens)
      {
         for (int i = 0; i < StartIndex; i++)
		 {
			 tokens.ExecuteLast();
		 }
      }

      /// <summary>
      /// kind is compared by reference against the singleton instances, so only those exact objects
      /// select a branch. Any other kind leaves result unchanged.
      /// </summary>
      internal override void CalcOneParam(double value, ref double result, bool first, EvalStack kind)
      {
         if (ReferenceEquals(kind, MaximumFunction.Instance))
         {
            // The first value overwrites whatever result held. Later values replace it only when
            // larger.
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
            // Sum ignores first, so it adds onto whatever value result starts with.
            result = result + value;
            return;
         }
         if (ReferenceEquals(kind, ProductFunction.Instance))
         {
            // Product overwrites on the first value instead of multiplying into the starting
            // result. For example, values 2, 3 and 4 give 2, then 6, then 24.
            if (first) {result = value; return;}
            result = result * value;
            return;
         }
      }
   }
}
