/*
 * Reads the inputs shared by the depreciation functions into out parameters: period when present,
 * then life, salvage and cost. Derived classes first read any optional argument of their own, then
 * call ReadDepreciationInputs, and then apply their own checks on cost and period. It returns null
 * on success or the first error met.
 */
using FlexCel.Core;
namespace Support {
    internal abstract class DepreciationBase : DependentFunction {
        
        // Methods
        protected DepreciationBase(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        /// <summary>
        /// All outs are zeroed first so each is assigned even when an early error is returned.
        /// Period is read only when argumentCount is at least 4, so a three-argument function such
        /// as StraightLine leaves it at 0.
        /// </summary>
        protected object ReadDepreciationInputs(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, bool validate, out double period, out double life, out double salvage, out double cost) {
            period = 0.0;
            life = 0.0;
            salvage = 0.0;
            cost = 0.0;
            if (base.argumentCount >= 4) {
                object periodValue = tokens.EvaluateValue(context, options, cell);
                if (periodValue is FlexCel.Core.TFlxFormulaErrorValue) {
                    return periodValue;
                }
                if (!FormulaNode.TryConvertToDouble(periodValue, out period)) {
                    return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
                }
                // When validate is true, period must be positive and life and salvage
                // non-negative. Cost is never range-checked here, and with validate false any
                // number passes.
                if (validate && (period <= 0.0)) {
                    return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
                }
            }
            // The order period, life, salvage, cost is fixed; reordering these reads would change
            // which argument each value comes from.
            object lifeValue = tokens.EvaluateValue(context, options, cell);
            if (lifeValue is FlexCel.Core.TFlxFormulaErrorValue) {
                return lifeValue;
            }
            if (!FormulaNode.TryConvertToDouble(lifeValue, out life)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            }
            if (validate && (life < 0.0)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            }
            object salvageValue = tokens.EvaluateValue(context, options, cell);
            if (salvageValue is FlexCel.Core.TFlxFormulaErrorValue) {
                return salvageValue;
            }
            if (!FormulaNode.TryConvertToDouble(salvageValue, out salvage)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            }
            if (validate && (salvage < 0.0)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            }
            object costValue = tokens.EvaluateValue(context, options, cell);
            if (costValue is FlexCel.Core.TFlxFormulaErrorValue) {
                return costValue;
            }
            if (!FormulaNode.TryConvertToDouble(costValue, out cost)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrValue;
            }
            return null;
        }
    }
}
