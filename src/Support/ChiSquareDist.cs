/*
 * Returns the right-tail chi-square probability. It reads the degrees of freedom, then x, and
 * evaluates the upper regularized gamma function at degrees / 2 and x / 2. An error value read for
 * either argument is returned at once, and no later argument is evaluated.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class ChiSquareDist : NormalDistributionBase {
        
        // Methods
        internal ChiSquareDist(FontIndex fontIndex, ParseContext parseContext) : 
                base(2, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            object degreesValue = tokens.EvaluateValue(context, options, cell);
            if (!(degreesValue is TFlxFormulaErrorValue)) {
                int degrees;
                TFlxFormulaErrorValue errorValue;
                if (!FormulaNode.TryConvertToInt(degreesValue, out degrees, out errorValue)) {
                    return errorValue;
                }
                // Degrees must be at least 1. A value that TryConvertToInt cannot convert returns
                // the error value that call reports.
                if ((degrees < 1) || (degrees > 10000000000L)) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                object xValue = tokens.EvaluateValue(context, options, cell);
                if (!(xValue is TFlxFormulaErrorValue)) {
                    double x;
                    if (!FormulaNode.TryConvertToDouble(xValue, out x)) {
                        return TFlxFormulaErrorValue.ErrValue;
                    }
                    if (x < 0.0) {
                        return TFlxFormulaErrorValue.ErrNum;
                    }
                    // Example: 2 degrees and x = 2 give Q(1, 1), which is e^-1, about 0.368.
                    double result = GammaDistributionFunction.GammaUpperRegularized(degrees / 2.0, x / 2.0);
                    if (double.IsInfinity(result) || double.IsNaN(result)) {
                        return TFlxFormulaErrorValue.ErrNum;
                    }
                    return result;
                }
                return xValue;
            }
            return degreesValue;
        }
    }
}
