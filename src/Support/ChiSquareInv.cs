/*
 * Inverts the right-tail chi-square probability. After reading the degrees of freedom and a
 * probability, it asks GammaQuantile for the point whose lower tail is 1 - probability, with
 * degrees / 2 as the first argument. A non-finite result becomes ErrNum, and an error value read
 * for either argument is returned before anything further is evaluated.
 */
namespace Support {
    using FlexCel.Core;

    internal sealed class ChiSquareInv : NormalDistributionBase {

        // Methods
        internal ChiSquareInv(FontIndex fontIndex, ParseContext parseContext) :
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
                // This uses the same degrees rule as the distribution: the value must be at least
                // 1.
                if ((degrees < 1) || (degrees > 10000000000L)) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
                object probabilityValue = tokens.EvaluateValue(context, options, cell);
                if (!(probabilityValue is TFlxFormulaErrorValue)) {
                    double probability;
                    if (!FormulaNode.TryConvertToDouble(probabilityValue, out probability)) {
                        return TFlxFormulaErrorValue.ErrValue;
                    }
                    // Probability must lie in (0, 1]. A probability of 0 is rejected, while a
                    // probability of 1 passes a lower tail of 0 to GammaQuantile.
                    if ((probability <= 0.0) || (probability > 1.0)) {
                        return TFlxFormulaErrorValue.ErrNum;
                    }
                    // The tail is flipped because the probability refers to the right tail; for
                    // example, a probability of 0.25 asks for the point whose lower tail is 0.75.
                    double result = GammaInverseFunction.GammaQuantile(degrees / 2.0, 1.0 - probability, 2.0);
                    if (double.IsInfinity(result) || double.IsNaN(result)) {
                        return TFlxFormulaErrorValue.ErrNum;
                    }
                    return result;
                }
                return probabilityValue;
            }
            return degreesValue;
        }
    }
}
