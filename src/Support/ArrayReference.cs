/*
 * Evaluates two arguments: the first is read as an array of bins that seeds a FrequencyFunction,
 * and the second is then evaluated through that function. An array result is returned as is, an
 * error value from that evaluation is passed through unchanged, and any other result gives ErrNA.
 */
namespace Support {
    using FlexCel.Core;
    
    internal sealed class ArrayReference : DependentFunction {
        
        // Methods
        internal ArrayReference(FontIndex fontIndex, ParseContext parseContext) : 
                base(2, fontIndex, parseContext) {
        }
        
        internal override object Evaluate(ParsedTokens tokens, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell) {
            object binsValue = tokens.EvaluateValue(context, EvaluatorHelpers.ArrayResult, options, cell);
            object[,] bins = binsValue as object[,];
            // A bins argument that is not an array becomes a 1x1 array holding null, so Create is
            // always handed an array.
            if (bins == null) {
                bins = new object[1, 1];
            }
            FrequencyFunction frequency = FrequencyFunction.Create(bins);
            if (frequency == null) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            object result = tokens.EvaluateValue(context, frequency, options, cell);
            if (result is TFlxFormulaErrorValue) {
                return result;
            }
            object[,] resultArray = result as object[,];
            if (resultArray == null) {
                return TFlxFormulaErrorValue.ErrNA;
            }
            return resultArray;
        }
    }
}
