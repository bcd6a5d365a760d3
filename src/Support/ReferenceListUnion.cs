/*
 * Joins two references as a list. Evaluated as values, the two operands are combined with
 * CombineValues after an error check on each; evaluated as a position, their area lists are
 * concatenated. A single shared instance is used.
 */
using FlexCel.Core;

namespace Support
{
    internal class ReferenceListUnion : ImmutableFormulaNode
    {
        private ReferenceListUnion() : base(2)
        {
        }

        internal override FontIndex GetTokenType()
        {
            return FontIndex.Union;
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            object arg1 = ptgs.EvaluateValue(context, stack, options, cell);
            // An error in the first operand is returned before the second operand is evaluated.
            if (arg1 is TFlxFormulaErrorValue) return arg1;

            object arg2 = ptgs.EvaluateValue(context, stack, options, cell);
            if (arg2 is TFlxFormulaErrorValue) return arg2;
            return stack.CombineValues(arg1, arg2);
        }

        internal override object EvaluateErrorCheck(ParsedTokens ptgs, EvalContext context, EvalOptions options, CellInfo cell)
        {
            AreaCollection arg1 = null;
            object[,] dummy = null;
            var ferr = EvaluateReference(ptgs, context, options, cell, out arg1, out dummy, false);
            if ((int)ferr != 255) return ferr;

            AreaCollection arg2 = null;
            ferr = EvaluateReference(ptgs, context, options, cell, out arg2, out dummy, false);
            if ((int)ferr != 255) return ferr;

            // The areas of arg2 are added into arg1 itself, and arg1 is returned as the combined
            // list.
            arg1.Add(arg2);
            return arg1;
        }

        internal static readonly ReferenceListUnion Instance = new ReferenceListUnion();
    }
}
