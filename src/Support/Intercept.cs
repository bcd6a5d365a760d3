/*
 * Returns the intercept of the least-squares line. ComputeRegressionSums supplies the means and
 * centered sums, the slope is sumProducts / sumSquaresX, and the intercept is meanY - meanX *
 * slope. Example: x 1, 2, 3 with y 2, 4, 6 give slope 4 / 2 = 2 and intercept 4 - 2 * 2 = 0.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class Intercept : RegressionBase {
        
        // Methods
        internal Intercept(FontIndex fontIndex, ParseContext parseContext) : 
                base(fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            double count;
            double sumSquaresY;
            double sumSquaresX;
            double sumProducts;
            double meanY;
            double meanX;
            object error = base.ComputeRegressionSums(tokens, context, options, cell, out count, out sumSquaresY, out sumSquaresX, out sumProducts, out meanY, out meanX);
            if (error != null) {
                return error;
            }
            // When all x values are equal, sumSquaresX is zero and no slope exists.
            if (sumSquaresX == 0.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double slope = sumProducts / sumSquaresX;
            if (double.IsInfinity(slope) || double.IsNaN(slope)) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            return meanY - (meanX * slope);
        }
    }
}
