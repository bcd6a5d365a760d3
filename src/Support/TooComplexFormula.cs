/*
 * Stands in for a formula node that keeps its token type and argument count but cannot be
 * computed. Evaluating it records a FormulaTooComplex entry on the context and yields ErrNA.
 */
using FlexCel.Core;

namespace Support
{
    internal sealed class TooComplexFormula : FormulaNode
    {
        private FontIndex tokenType;

        internal TooComplexFormula(int numArgs, FontIndex fun) : base(numArgs)
        {
            tokenType = fun;
        }

        internal override FontIndex GetTokenType()
        {
            return tokenType;
        }

        internal override FormulaNode WithTokenType(FontIndex aTokenType, FormulaOptions options)
        {
            // Unlike DependentFunction, the token type is changed on this same object and no cache
            // is consulted, so every holder of this node sees the new type.
            tokenType = aTokenType;
            return this;
        }

        internal override object Evaluate(ParsedTokens ptgs, EvalContext context, EvalStack stack, EvalOptions options, CellInfo cell)
        {
            context.AddUnsupported(TUnsupportedFormulaErrorType.FormulaTooComplex, string.Empty);
            return TFlxFormulaErrorValue.ErrNA;
        }

        internal override bool IsEquivalentTo(FormulaNode other)
        {
            if (!base.IsEquivalentTo(other))
            {
                return false;
            }
            var node = this;
            return node.argumentCount == argumentCount && node.tokenType == tokenType;
        }
    }
}
