/*
 * Returns the z-score (x - mean) / deviation from the three numbers MultiNumberFunction supplies,
 * where values[0] is the deviation and must be positive; x 5, mean 3 and deviation 2 give 1.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class Standardize : MultiNumberFunction {
        
        // Methods
        internal Standardize(FontIndex fontIndex, ParseContext parseContext) : 
                base(3, fontIndex, parseContext) {
        }
        
        protected override object Calc(double[] values) {
            double deviation = values[0];
            if (deviation <= 0.0) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            double mean = values[1];
            double x = values[2];
            return ((x - mean) / deviation);
        }
    }
}
