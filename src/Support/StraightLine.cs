/*
 * Returns straight-line depreciation per period, (cost - salvage) / life. It registers three
 * arguments, so ReadDepreciationInputs skips the period, and with validate false it accepts
 * negative values. Example: cost 1000, salvage 100 and life 5 give 180.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class StraightLine : DepreciationBase {
        
        // Methods
        internal StraightLine(FontIndex fontIndex, ParseContext parseContext) : 
                base(3, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            double period;
            double life;
            double salvage;
            double cost;
            object error = ReadDepreciationInputs(tokens, context, options, cell, false, out period, out life, out salvage, out cost);
            if (error != null) {
                return error;
            }
            // A zero cost returns 0 even when life is 0.
            if (cost == 0.0) {
                return 0;
            }
            return ComputeDepreciation(cost, salvage, life);
        }
        
        private static object ComputeDepreciation(double cost, double salvage, double life) {
            if (life == 0.0) {
                return TFlxFormulaErrorValue.ErrDiv0;
            }
            return ((cost - salvage) / life);
        }
    }
}
