/*
 * Serves as the base for the two-range regression functions. ComputeRegressionSums collects y and
 * x values through CollectOperands and reduces them to the count, the two means and the centered
 * sums. Slope, Intercept, Pearson, RSquared and Steyx all build on those sums.
 */
namespace Support {
    using FlexCel.Core;

    internal abstract class RegressionBase : ArrayAccumulatorBase {

        // Methods
        protected RegressionBase(FontIndex fontIndex, ParseContext parseContext) :
                base(2, fontIndex, parseContext, true) {
        }

        protected override double TransformValue(double value) {
            return value;
        }

        protected override double CombineValues(double first, double second) {
            return second;
        }

        internal object ComputeRegressionSums(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, out double count, out double sumSquaresY, out double sumSquaresX, out double sumProducts, out double meanY, out double meanX) {
            count = 0.0;
            sumSquaresY = 0.0;
            sumSquaresX = 0.0;
            sumProducts = 0.0;
            meanY = 0.0;
            meanX = 0.0;
            double[,] xValues = null;
            double[,] yValues = null;
            bool[,] skipped = null;
            // A cell flagged in skipped is left out of every sum below, for x and y together, so
            // the pairs stay aligned.
            object error = base.CollectOperands(tokens, context, options, cell, ref skipped, ref yValues, ref xValues, true);
            if (error != null) {
                return error;
            }
            int rows = yValues.GetLength(0);
            int columns = yValues.GetLength(1);
            // Two passes are used: the first finds the means, and the second sums the centered
            // products and squares. Example: x 1, 2, 3 with y 2, 4, 6 give means 2 and 4,
            // sumProducts 4, sumSquaresX 2 and sumSquaresY 8.
            for (int row = 0; row < rows; row++) {
                for (int column = 0; column < columns; column++) {
                    if (!skipped[row, column]) {
                        meanX += xValues[row, column];
                        meanY += yValues[row, column];
                        count += 1.0;
                    }
                }
            }
            // No usable pair gives ErrValue, which also avoids dividing the means by a zero count.
            if (count == 0.0) {
                return TFlxFormulaErrorValue.ErrValue;
            }
            meanY /= count;
            meanX /= count;
            for (int row = 0; row < rows; row++) {
                for (int column = 0; column < columns; column++) {
                    if (!skipped[row, column]) {
                        double deltaX = xValues[row, column] - meanX;
                        double deltaY = yValues[row, column] - meanY;
                        sumProducts += deltaX * deltaY;
                        sumSquaresY += deltaY * deltaY;
                        sumSquaresX += deltaX * deltaX;
                    }
                }
            }
            // Only sumProducts is checked for overflow here; each caller checks its own quotient
            // afterwards.
            if (double.IsInfinity(sumProducts)) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            return null;
        }
    }
}
