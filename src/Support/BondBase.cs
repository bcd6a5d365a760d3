/*
 * Reads up to six numeric inputs from the token stream into out parameters: rate, period, period
 * count, present value, future value and payment type. The optional ones are read only when
 * argumentCount is large enough, and hasPeriod raises each threshold by one. Reading stops at the
 * first bad value: an error value is returned as is, a non-numeric value gives ErrValue and an
 * out-of-range period gives ErrNum. A null return means every requested value was read.
 */
namespace Support {
    using FlexCel.Core;
    
    internal abstract class BondBase : DependentFunction {
        
        // Methods
        protected BondBase(int argCount, FontIndex fontIndex, ParseContext parseContext) : 
                base(argCount, fontIndex, parseContext) {
        }
        
        /// <summary>
        /// The outs are zeroed first so each has a value on every return path, including early
        /// error returns; callers read them only after a null return.
        /// </summary>
        protected object ReadBondInputs(ParsedTokens tokens, EvalContext context, EvalOptions options, CellInfo cell, bool hasPeriod, out double rate, out double period, out double periodCount, out double presentValue, out double futureValue, out int paymentType) {
            rate = 0.0;
            periodCount = 0.0;
            presentValue = 0.0;
            futureValue = 0.0;
            paymentType = 0;
            period = 0.0;
            // With a period present, type needs six arguments and future value five; without one,
            // they need five and four. For example, argumentCount 5 reads type and future value
            // when hasPeriod is false, but only future value when it is true.
            int offset = hasPeriod ? 1 : 0;
            if (base.argumentCount >= (5 + offset)) {
                object typeValue = tokens.EvaluateValue(context, options, cell);
                if (typeValue is TFlxFormulaErrorValue) {
                    return typeValue;
                }
                double type;
                if (!FormulaNode.TryParseDouble(typeValue, out type)) {
                    return TFlxFormulaErrorValue.ErrValue;
                }
                // Any nonzero type, such as 2 or -1, becomes paymentType 1, so callers only ever
                // see 0 or 1.
                if (type != 0.0) {
                    paymentType = 1;
                }
            }
            if (base.argumentCount >= (4 + offset)) {
                object futureValueValue = tokens.EvaluateValue(context, options, cell);
                if (futureValueValue is TFlxFormulaErrorValue) {
                    return futureValueValue;
                }
                if (!FormulaNode.TryConvertToDouble(futureValueValue, out futureValue)) {
                    return TFlxFormulaErrorValue.ErrValue;
                }
            }
            // Present value, period count, period and rate are read in this fixed order after the
            // optional values, so each read takes whichever argument comes next in the stream.
            object presentValueValue = tokens.EvaluateValue(context, options, cell);
            if (presentValueValue is TFlxFormulaErrorValue) {
                return presentValueValue;
            }
            if (!FormulaNode.TryConvertToDouble(presentValueValue, out presentValue)) {
                return TFlxFormulaErrorValue.ErrValue;
            }
            object periodCountValue = tokens.EvaluateValue(context, options, cell);
            if (periodCountValue is TFlxFormulaErrorValue) {
                return periodCountValue;
            }
            if (!FormulaNode.TryConvertToDouble(periodCountValue, out periodCount)) {
                return TFlxFormulaErrorValue.ErrValue;
            }
            if (hasPeriod) {
                object periodValue = tokens.EvaluateValue(context, options, cell);
                if (periodValue is TFlxFormulaErrorValue) {
                    return periodValue;
                }
                if (!FormulaNode.TryConvertToDouble(periodValue, out period)) {
                    return TFlxFormulaErrorValue.ErrValue;
                }
                // Period must be above 0 and below periodCount + 1; with periodCount 10, a period
                // of 10.5 passes and 11 gives ErrNum.
                if ((period <= 0.0) || (period >= (periodCount + 1.0))) {
                    return TFlxFormulaErrorValue.ErrNum;
                }
            }
            object rateValue = tokens.EvaluateValue(context, options, cell);
            if (rateValue is TFlxFormulaErrorValue) {
                return rateValue;
            }
            if (!FormulaNode.TryConvertToDouble(rateValue, out rate)) {
                return TFlxFormulaErrorValue.ErrValue;
            }
            return null;
        }
    }
}
