/*
 * Returns the standard error of predicted y, sqrt((sumSquaresY - sumProducts² / sumSquaresX) /
 * (count - 2)), from ComputeRegressionSums. More than two points are required because of the count
 * - 2 divisor.
 */
namespace Support {
    using FlexCel.Core;
    using System;
    
    internal sealed class Steyx : RegressionBase {
        
        // Methods
        internal Steyx(FontIndex fontIndex, ParseContext parseContext) : 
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
            if (sumSquaresX == 0.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            if (count <= 2.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            double result = (1.0 / (count - 2.0)) * (sumSquaresY - ((sumProducts * sumProducts) / sumSquaresX));
            if (double.IsInfinity(result) || double.IsNaN(result)) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            // Mathematically the residual sum is never negative, so a negative value can only come
            // from rounding, and it is reported as ErrNum. Example: x 1, 2, 3 with y 2, 4, 6 give
            // (8 - 16 / 2) / 1 = 0 and a result of 0.
            if (result < 0.0) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            return Math.Sqrt(result);
        }
    }
}
