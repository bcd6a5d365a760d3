/*
 * Returns the mean absolute deviation in two passes over the same arguments. The first pass sums
 * and counts the numbers to get the mean. The second feeds every value to an AbsoluteDeviationSum
 * built on that mean and divides its sum by its count. An error met in either pass is returned as
 * it is.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Average2 : PairedArrayStatistics {
        
        // Methods
        internal Average2(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            int position = tokens.GetPosition();
            AggregateAccumulator totals = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, CountAKind.Numbers, options, cell, false);
            if (totals.IsDirty) {
                return totals.Error;
            }
            if (totals.Count <= 0) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            double mean = totals.Sum / totals.Count;
            // The first pass consumed the argument tokens, so the position saved before it is
            // restored here and the second pass reads the same arguments again.
            tokens.SetPosition(position);
            AggregateAccumulator deviations = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new AbsoluteDeviationSum(mean, false), options, cell, false);
            if (deviations.IsDirty) {
                return deviations.Error;
            }
            if (deviations.Count <= 0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            return (deviations.Sum / deviations.Count);
        }
    }
}
