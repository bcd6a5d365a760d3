/*
 * Computes a chi-square test probability from two ranges. CollectOperands fills one contribution
 * per cell through CombineValues, (observed - expected)² / expected, along with a mask of cells to
 * skip. The statistic is the sum of the unskipped contributions. The result is the upper
 * regularized gamma function at degrees / 2 and statistic / 2.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class ChiSquareTest : ArrayAccumulatorBase {
        
        // Methods
        internal ChiSquareTest(FontIndex fontIndex, ParseContext parseContext) : 
                base(2, fontIndex, parseContext, true) {
        }
        
        protected override double TransformValue(double value) {
            return value;
        }
        
        /// <summary>
        /// Example: expected 10 and observed 12 add 4 / 10 = 0.4 to the statistic.
        /// </summary>
        protected override double CombineValues(double expected, double observed) {
            return (((observed - expected) * (observed - expected)) / expected);
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            double[,] contributions = null;
            bool[,] skipped = null;
            object error = base.CollectOperands(tokens, context, options, cell, ref skipped, ref contributions);
            if (error != null) {
                return error;
            }
            double total = 0.0;
            int rows = contributions.GetLength(0);
            int columns = contributions.GetLength(1);
            for (int i = 0; i < rows; i++) {
                for (int j = 0; j < columns; j++) {
                    if (!skipped[i, j]) {
                        total += contributions[i, j];
                    }
                }
            }
            // An expected value of 0 paired with a different observed value makes its contribution
            // infinite, which is reported as ErrDiv0.
            if (double.IsInfinity(total)) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            if (total == 0.0) {
                // A zero statistic gives probability 1 when there is more than one cell. A 1x1
                // input has no degrees of freedom, so it gives ErrNA both here and below.
                return (rows > 1 || columns > 1) ? 1.0 : TFlxFormulaErrorValue.ErrNA;
            }
            // Degrees of freedom are (rows - 1) * (columns - 1) for a table, and cells - 1 for a
            // single row or column; a 2x3 table gives 2 and a 1x4 row gives 3.
            double degrees = (rows - 1) * (columns - 1);
            if (rows <= 1) {
                if (columns > 1) {
                    degrees = columns - 1;
                } else {
                    return TFlxFormulaErrorValue.ErrNA;
                }
            } else if (columns <= 1) {
                degrees = rows - 1;
            }
            double result = GammaDistributionFunction.GammaUpperRegularized(degrees / 2.0, total / 2.0);
            if (double.IsInfinity(result) || double.IsNaN(result)) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            return result;
        }
    }
}
