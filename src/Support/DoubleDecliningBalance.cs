/*
 * Computes declining-balance depreciation for one period with a rate factor that defaults to 2.
 * Evaluate reads the optional factor, then the shared inputs with validation. It checks that cost
 * is non-negative and that period does not exceed life, then hands off to ComputeDepreciation.
 */
namespace Support {
    using System;
    using FlexCel.Core;
    
    internal sealed class DoubleDecliningBalance : DepreciationBase {
        
        // Methods
        internal DoubleDecliningBalance(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }

        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            double factor = 2.0;
            // The factor is read before the other inputs, and only when there are more than four
            // arguments; it must be positive.
            if (base.argumentCount > 4) {
                object factorValue = tokens.EvaluateValue(context, options, cell);
                if (factorValue is TFlxFormulaErrorValue) {
                    return factorValue;
                }
                if (!FormulaNode.TryConvertToDouble(factorValue, out factor)) {
                    return TFlxFormulaErrorValue.ErrValue;
                }
                if (factor <= 0.0) {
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
            if (period > life) {
                return TFlxFormulaErrorValue.ErrNum;
            }
            if (cost == 0.0) {
                return 0;
            }
            return ComputeDepreciation(cost, salvage, life, period, factor);
        }
        
        private static object ComputeDepreciation(double cost, double salvage, double life, double period, double factor) {
            // A life below 2 writes off cost - salvage in any valid period. A life of exactly 2
            // writes it all off in the first period and gives 0 after that.
            if (life < 2.0) {
                return cost - salvage;
            }
            if (life == 2.0) {
                if (period > 1.0) {
                    return 0;
                }
                return cost - salvage;
            }
            // The first period takes cost * factor / life, capped so it never exceeds cost -
            // salvage; for example, cost 1000, salvage 100 and life 5 give min(400, 900) = 400.
            if (period <= 1.0) {
                return Math.Min(((cost * factor) / life), cost - salvage);
            }
            // Later periods apply the rate to the balance left after period - 1 periods. Any
            // amount that would push the balance below salvage is removed, and a negative result
            // becomes 0. Example: cost 1000, salvage 100, life 5, factor 2 and period 2 give
            // remaining 0.6 and 400 * 0.6 = 240; the excess 100 - 360 is negative, so 240 stands.
            double remaining = (life - factor) / life;
            double depreciation = (factor * cost) / life * Math.Pow(remaining, period - 1.0);
            double excess = (-cost * Math.Pow(remaining, period)) + salvage;
            if (excess > 0.0) {
                depreciation -= excess;
            }
            if (depreciation >= 0.0) {
                return depreciation;
            }
            return 0;
        }
    }
}
