/*
 * Returns sample skewness in three passes over the same arguments, restoring the saved token
 * position before each later pass. The passes compute count and mean, then the squared-deviation
 * sum for the sample standard deviation s, then the cubed-deviation sum from DeviationPowerSum.
 * The result is n / ((n - 1)(n - 2)) * sum3 / s³.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Skew : PairedArrayStatistics {
        
        // Methods
        internal Skew(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            int position = tokens.GetPosition();
            AggregateAccumulator totals = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, CountAKind.Numbers, options, cell, false);
            if (totals.IsDirty) {
                return totals.Error;
            }
            // At least three numbers are needed because the formula divides by n - 2.
            if (totals.Count <= 2) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double mean = totals.Sum / totals.Count;
            double n = totals.Count;
            tokens.SetPosition(position);
            AggregateAccumulator squares = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new SumSquaredDeviationsFunction(mean, false), options, cell, false);
            if (squares.IsDirty) {
                return squares.Error;
            }
            if (squares.Count <= 1) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            // A zero sum of squares means every value equals the mean, which would put an s of
            // zero in the denominator.
            if (squares.Sum == 0.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            // s uses the sample denominator count - 1.
            double deviation = Math.Sqrt(squares.Sum / (squares.Count - 1));
            tokens.SetPosition(position);
            AggregateAccumulator cubes = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new DeviationPowerSum(mean, false, 3), options, cell, false);
            if (cubes.IsDirty) {
                return cubes.Error;
            }
            return (((n / (n - 1.0)) / (n - 2.0)) * cubes.Sum) / ((deviation * deviation) * deviation);
        }
    }
}
