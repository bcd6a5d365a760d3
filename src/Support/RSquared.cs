/*
 * Returns the squared correlation, sumProducts² / sumSquaresY / sumSquaresX, from
 * ComputeRegressionSums. A constant series on either side makes its sum of squares zero and gives
 * ErrDiv0; an infinite or NaN quotient gives ErrNum. Example: x 1, 2, 3 with y 2, 4, 6 give 16 / 8
 * / 2 = 1.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class RSquared : RegressionBase {
        
        // Methods
        internal RSquared(FontIndex fontIndex, ParseContext parseContext) : 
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
            if ((sumSquaresY == 0.0) || (sumSquaresX == 0.0)) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double result = (sumProducts * sumProducts) / sumSquaresY / sumSquaresX;
            if (double.IsInfinity(result) || double.IsNaN(result)) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            return result;
        }
    }
}
