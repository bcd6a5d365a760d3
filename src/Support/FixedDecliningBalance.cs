/*
 * Computes fixed-declining-balance depreciation for one period. Evaluate reads an optional count
 * of months in the first year (default 12), then the shared inputs with validation.
 * ComputeDepreciation derives a rate rounded to three decimals and walks the balance forward
 * period by period, prorating the first period by month / 12.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class FixedDecliningBalance : DepreciationBase {
        
        // Methods
        internal FixedDecliningBalance(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            int month = 12;
            if (base.argumentCount > 4) {
                object monthValue = tokens.EvaluateValue(context, options, cell);
                if (monthValue is TFlxFormulaErrorValue) {
                    return monthValue;
                }
                TFlxFormulaErrorValue errorValue;
                if (!FormulaNode.TryConvertToInt(monthValue, out month, out errorValue)) {
                    return errorValue;
                }
                if ((month < 1) || (month > 12)) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
            }
            double period;
            double life;
            double salvage;
            double cost;
            object error = this.ReadDepreciationInputs(tokens, context, options, cell, true, out period, out life, out salvage, out cost);
            if (error != null) {
                return error;
            }
            if (cost < 0.0) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            // Period is truncated to an int. A validated fractional period below 1, such as 0.5,
            // truncates to 0 and becomes period 1.
            int periodNumber = (int) period;
            if (periodNumber == 0) {
                periodNumber = 1;
            }
            // One extra period past life is allowed only when the first year is partial (month
            // below 12), so that it can hold the months left over.
            if ((periodNumber > (life + 1.0)) || ((month == 12) && (periodNumber > life))) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            // Returning early on zero cost also keeps salvage / cost in the rate from dividing by
            // zero.
            if (cost == 0.0) {
                return 0;
            }
            return ComputeDepreciation(cost, salvage, life, periodNumber, month);
        }
        
        private static object ComputeDepreciation(double cost, double salvage, double life, int period, int month) {
            // Example: cost 1000, salvage 100 and life 5 give 1 - 0.1^0.2 = 0.369043, rounded to
            // 0.369. Period 1 with month 12 is then 369, and period 2 is (1000 - 369) * 0.369 =
            // 232.839.
            double rate = Math.Round((1.0 - Math.Pow((double) (salvage / cost), (double) (1.0 / life))), 3);
            double depreciation = (((cost * rate) * month) / 12.0);
            double total = depreciation;
            for (int i = Math.Min(period, (int) life); i > 1; i--) {
                depreciation = (cost - total) * rate;
                total += depreciation;
            }
            // The extra period applies the rate to the remaining balance for the 12 - month months
            // not covered in the first period.
            if (period > ((int) life)) {
                depreciation = ((((cost - total) * rate) * (12 - month)) / 12.0);
            }
            return depreciation;
        }
    }
}
