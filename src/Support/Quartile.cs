/*
 * Computes a quartile or percentile, inclusive or exclusive, as chosen by the two flags. The
 * public ComputeQuartile evaluates the position argument first, then collects the sorted data from
 * one argument through Median.CollectSortedValues. It calls the private overload once for a scalar
 * position, or once per cell for an array of positions. The private overload turns the position
 * into a fractional rank and interpolates linearly between neighbouring sorted values.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Quartile : DependentFunction {
        
        // Fields
        internal bool IsQuartile;
        /// <summary>
        /// IsExclusive selects the exclusive rank, which rejects positions too close to 0 or 1;
        /// IsQuartile above makes the position a quartile number from 0 to 4 rather than a
        /// fraction.
        /// </summary>
        internal bool IsExclusive;
        
        // Methods
        internal Quartile(FontIndex fontIndex, ParseContext parseContext, bool isQuartile, bool isExclusive) : 
                base(2, fontIndex, parseContext) {
            this.IsQuartile = isQuartile;
            this.IsExclusive = isExclusive;
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            return ComputeQuartile(this.IsQuartile, this.IsExclusive, tokens, context, options, cell);
        }
        
        internal static object ComputeQuartile(bool isQuartile, bool isExclusive, ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell) {
            double position = 0.0;
            object[,] positions;
            object error = FormulaNode.EvaluateDouble(tokens, context, options, cell, ref position, out positions);
            if (error != null) {
                return error;
            }
            object sorted = Median.CollectSortedValues(tokens, context, options, cell, 1);
            if (sorted is TFlxFormulaErrorValue) {
                return sorted;
            }
            DoubleList values = sorted as DoubleList;
            if (values == null) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            // For an array of positions, each cell that TryGetCellDouble reads as a number gets
            // its own result, and all cells share the one sorted list.
            if (positions != null) {
                object[,] results = new object[positions.GetLength(0), positions.GetLength(1)];
                for (int i = 0; i < results.GetLength(0); i++) {
                    for (int j = 0; j < results.GetLength(1); j++) {
                        if (FormulaNode.TryGetCellDouble(ref results, ref positions, i, j, out position)) {
                            results[i, j] = ComputeQuartile(isQuartile, isExclusive, values, position);
                        }
                    }
                }
                return FormulaNode.UnwrapSingleCell(results);
            }
            return ComputeQuartile(isQuartile, isExclusive, values, position);
        }
        
        private static object ComputeQuartile(bool isQuartile, bool isExclusive, DoubleList values, double position) {
            int quartile;
            TFlxFormulaErrorValue errorValue;
            int selector;
            if (isQuartile) {
                // Quartile numbers 0 to 4 map to fractions 0, 0.25, 0.5, 0.75 and 1. Anything
                // else, including a value TryConvertToNonNegativeInt rejects, gives ErrNum.
                if (!FormulaNode.TryConvertToNonNegativeInt(position, out quartile, out errorValue)) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                selector = quartile;
                switch (selector) {
                    case 0:
                        position = 0.0;
                        break;

                    case 1:
                        position = 0.25;
                        break;

                    case 2:
                        position = 0.5;
                        break;

                    case 3:
                        position = 0.75;
                        break;

                    case 4:
                        position = 1.0;
                        break;

                    default:
                        return TFlxFormulaErrorValue.ErrNum;
                }
            }
            if ((position < 0.0) || (position > 1.0)) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            if (isExclusive) {
                if ((position == 0.0) || (position == 1.0)) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
            }
            double rank;
            // Exclusive ranks are (n + 1) * p - 1, allowed only for p from 1/(n+1) to n/(n+1);
            // inclusive ranks are (n - 1) * p. Example: n 4 and p 0.3 give an exclusive rank of
            // 0.5 and an inclusive rank of 0.9.
            if (isExclusive) {
                if (position < (1.0 / (values.Count + 1))) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                if (position > ((1.0 * values.Count) / (values.Count + 1))) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                rank = ((values.Count + 1) * position) - 1.0;
            } else {
                rank = (values.Count - 1) * position;
            }
            // The index is the integer part of the rank. At the last index there is no next value
            // to interpolate toward, so values[index] is returned directly.
            int index = (int) rank;
            if (index == (values.Count - 1)) {
                return values[index];
            }
            // Example: rank 0.5 returns values[0] + 0.5 * (values[1] - values[0]).
            return (values[index] + ((rank - index) * (values[index + 1] - values[index])));
        }
    }
}
