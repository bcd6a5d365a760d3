/*
 * Computes the median of numeric arguments. CollectSortedValues gathers the numbers from every
 * argument into one DoubleList and sorts it; Mode and Quartile reuse it as well. ComputeMedian
 * then picks the middle element, or averages the two middle ones.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class Median : DependentFunction {
        
        // Methods
        internal Median(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        /// <summary>
        /// Each of count arguments is evaluated through a ValueListFunction. A DoubleList result is
        /// appended whole, an array is scanned cell by cell, and any other value is taken as a
        /// single item. Items from arrays and single values are kept only if ConvertToAllowedObject
        /// yields a double; other types are dropped, and the first error value ends the scan and is
        /// returned. No numbers at all gives ErrNum.
        /// </summary>
        internal static object CollectSortedValues(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, int count) {
            DoubleList values = new DoubleList();
            for (int i = 0; i < count; i++) {
                object value = tokens.EvaluateValue(context, new ValueListFunction(), options, cell);
                DoubleList list = value as DoubleList;
                if (list != null) {
                    values.AppendFrom(list);
                    continue;
                }
                object[,] array = value as object[,];
                if (array != null) {
                    for (int row = 0; row < array.GetLength(0); row++) {
                        for (int column = 0; column < array.GetLength(1); column++) {
                            object item = FormulaNode.ConvertToAllowedObject(array[row, column]);
                            if (item is TFlxFormulaErrorValue) {
                                return item;
                            }
                            if (item is double) {
                                values.Add((double) item);
                            }
                        }
                    }
                    continue;
                }
                object single = FormulaNode.ConvertToAllowedObject(value);
                if (single is TFlxFormulaErrorValue) {
                    return single;
                }
                if (single is double) {
                    values.Add((double) single);
                }
            }
            if (values.Count <= 0) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            // The list is sorted once here, so every caller can index it by rank directly.
            values.Sort();
            return values;
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            return ComputeMedian(tokens, context, base.argumentCount, options, cell);
        }
        
        internal static object ComputeMedian(ParsedTokens tokens, EvalContext context, int count, EvalOptions options, CellInfo cell) {
            object sorted = CollectSortedValues(tokens, context, options, cell, count);
            if (sorted is TFlxFormulaErrorValue) {
                return sorted;
            }
            DoubleList values = sorted as DoubleList;
            if (values == null) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            // Middle is the lower of the two centre indices. Four values give middle 1 and the
            // average of values[1] and values[2]; five values give middle 2 and values[2] alone.
            int middle = (values.Count - 1) / 2;
            if ((values.Count % 2) == 0) {
                return (values[middle] + values[middle + 1]) / 2.0;
            }
            return values[middle];
        }
    }
}
