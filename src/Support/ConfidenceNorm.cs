/*
 * Returns the half-width of a normal confidence interval. It reads sample size, standard deviation
 * and alpha in that order, validating each before reading the next. It then computes
 * -ComputeInverseStandardNormal(alpha / 2) * deviation / sqrt(size). An error value for any
 * argument is returned as soon as it is read.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class ConfidenceNorm : NormalDistributionBase {
        
        // Methods
        internal ConfidenceNorm(FontIndex fontIndex, ParseContext parseContext) : 
                base(3, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            object sizeValue = tokens.EvaluateValue(context, options, cell);
            if (!(sizeValue is TFlxFormulaErrorValue)) {
                int size;
                TFlxFormulaErrorValue errorValue;
                if (!FormulaNode.TryConvertToInt(sizeValue, out size, out errorValue)) {
                    return errorValue;
                }
                // Size is converted to an int and must be at least 1, which also keeps the square
                // root in the divisor above zero.
                if (size < 1) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                object deviationValue = tokens.EvaluateValue(context, options, cell);
                if (!(deviationValue is TFlxFormulaErrorValue)) {
                    double deviation;
                    if (!FormulaNode.TryParseDouble(deviationValue, out deviation)) {
                        return TFlxFormulaErrorValue.ErrValue;
                    }
                    // Deviation must be positive, and alpha below must lie strictly between 0 and
                    // 1.
                    if (deviation <= 0.0) {
                        return TFlxFormulaErrorValue.ErrNum;
                    }
                    object alphaValue = tokens.EvaluateValue(context, options, cell);
                    if (!(alphaValue is TFlxFormulaErrorValue)) {
                        double alpha;
                        if (!FormulaNode.TryParseDouble(alphaValue, out alpha)) {
                            return TFlxFormulaErrorValue.ErrValue;
                        }
                        if ((alpha <= 0.0) || (alpha >= 1.0)) {
                            return TFlxFormulaErrorValue.ErrNum;
                        }
                        // If ComputeInverseStandardNormal returns the standard normal quantile,
                        // alpha 0.05 gives about -1.96 at 0.025, and the minus sign makes the
                        // result positive. Deviation 2 and size 16 then give 1.96 * 2 / 4 = 0.98.
                        return ((-NormalDistributionBase.ComputeInverseStandardNormal(alpha / 2.0) * deviation) / Math.Sqrt(size));
                    }
                    return alphaValue;
                }
                return deviationValue;
            }
            return sizeValue;
        }
    }
}
