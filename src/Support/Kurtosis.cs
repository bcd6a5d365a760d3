/*
 * Returns sample excess kurtosis in three passes over the same arguments. The first pass gets
 * count and mean, the second the sum of squared deviations for the sample variance, and the third
 * the fourth-power deviation sum from DeviationPowerSum. The result is n(n+1) / ((n-1)(n-2)(n-3))
 * * sum4 / variance² - 3(n-1)² / ((n-2)(n-3)).
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Kurtosis : PairedArrayStatistics {
        
        // Methods
        internal Kurtosis(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            int position = tokens.GetPosition();
            AggregateAccumulator totals = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, CountAKind.Numbers, options, cell, false);
            if (totals.IsDirty) {
                return totals.Error;
            }
            // At least four numbers are needed because the formula divides by n - 3.
            if (totals.Count <= 3) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double mean = totals.Sum / totals.Count;
            double n = totals.Count;
            // The first pass consumed the argument tokens, so the saved position is restored
            // before each later pass reads them again.
            tokens.SetPosition(position);
            AggregateAccumulator squares = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new SumSquaredDeviationsFunction(mean, false), options, cell, false);
            if (squares.IsDirty) {
                return squares.Error;
            }
            if (squares.Count <= 1) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            // A zero sum of squares means all values are equal, which would put a zero variance in
            // the denominator.
            if (squares.Sum == 0.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double variance = squares.Sum / (squares.Count - 1);
            tokens.SetPosition(position);
            AggregateAccumulator fourthPowers = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new DeviationPowerSum(mean, false, 4), options, cell, false);
            if (fourthPowers.IsDirty) {
                return fourthPowers.Error;
            }
            return ((((((n * (n + 1.0)) / (n - 1.0)) / (n - 2.0)) / (n - 3.0)) * fourthPowers.Sum) / (variance * variance)) - ((((3.0 * (n - 1.0)) * (n - 1.0)) / (n - 2.0)) / (n - 3.0));
        }
    }
}
