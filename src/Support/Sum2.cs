/*
 * Returns the sum of squared deviations from the mean in two passes over the same arguments. The
 * first pass finds count and mean. The token position saved before it is then restored, and the
 * same arguments are summed through a SumSquaredDeviationsFunction built on that mean. With no
 * numbers the result is ErrNum. Example: 1, 2, 3 give mean 2 and 1 + 0 + 1 = 2.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Sum2 : PairedArrayStatistics {

        // Methods
        internal Sum2(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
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
            tokens.SetPosition(position);
            AggregateAccumulator squares = PairedArrayStatistics.SumArguments(base.argumentCount, tokens, context, new SumSquaredDeviationsFunction(mean, false), options, cell, false);
            if (squares.IsDirty) {
                return squares.Error;
            }
            return squares.Sum;
        }
    }
}
