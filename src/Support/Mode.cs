/*
 * Returns the most frequent number among the arguments. It reuses Median.CollectSortedValues so
 * that equal values sit next to each other and can be counted as runs in one pass.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Mode : DependentFunction {
        
        // Methods
        internal Mode(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            return ComputeMode(base.argumentCount, tokens, context, options, cell);
        }
        
        internal static object ComputeMode(int count, ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell) {
            object sorted = Median.CollectSortedValues(tokens, context, options, cell, count);
            if (sorted is TFlxFormulaErrorValue) {
                return sorted;
            }
            DoubleList values = sorted as DoubleList;
            if (values == null) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            return ComputeMode(values);
        }
        
        /// <summary>
        /// Walks the sorted list one run of equal values at a time, and a run replaces the best
        /// only when it is strictly longer. On a tie, the value met first in sorted order is kept:
        /// 1, 2, 2, 3, 3 gives runs of 1, 2 and 2, and the result is 2.
        /// </summary>
        private static object ComputeMode(DoubleList values) {
            // A single value cannot repeat, so it gives ErrNA, just as a list with no repeated
            // value does below.
            if (values.Count <= 1) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            int bestRun = 0;
            double bestValue = 0.0;
            int index = 0;
            while (index < values.Count) {
                int run = 1;
                while ((index + run) < values.Count) {
                    if (values[index + run] != values[index]) {
                        break;
                    }
                    run++;
                }
                if (run > bestRun) {
                    bestRun = run;
                    bestValue = values[index];
                }
                // Adding the run length moves index to the first element that differs.
                index += run;
            }
            if (bestRun <= 1) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            return bestValue;
        }
    }
}
