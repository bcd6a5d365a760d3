/*
 * Returns sum-of-years'-digits depreciation for one period, (cost - salvage) * (life - period + 1)
 * * 2 / (life * (life + 1)), after a validated read of period, life, salvage and cost. Example:
 * cost 1000, salvage 100 and life 5 give 300 in period 1 and 60 in period 5.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class SumOfYearsDigits : DepreciationBase {
        
        // Methods
        internal SumOfYearsDigits(FontIndex fontIndex, ParseContext parseContext) : 
                base(4, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            double period;
            double life;
            double salvage;
            double cost;
            object error = ReadDepreciationInputs(tokens, context, options, cell, true, out period, out life, out salvage, out cost);
            if (error != null) {
                return error;
            }
            // Validation has already made period positive, so this check also rules out a life of
            // 0 before the division.
            if (period > life) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            if (cost == 0.0) {
                return 0;
            }
            return ComputeDepreciation(cost, salvage, life, period);
        }
        
        private static object ComputeDepreciation(double cost, double salvage, double life, double period) {
            return ((((cost - salvage) * ((life - period) + 1.0)) * 2.0) / (life * (life + 1.0)));
        }
    }
}
