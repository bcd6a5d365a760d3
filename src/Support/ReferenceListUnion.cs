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

        internal override object Evaluate(ParsedTokens ptgs, EvalContext pi, EvalStack workbook, EvalOptions sheet, CellInfo arguments)
        {
            object arg1 = ptgs.EvaluateValue(pi, workbook, sheet, arguments);
            if (arg1 is TFlxFormulaErrorValue) return arg1;

            object arg2 = ptgs.EvaluateValue(pi, workbook, sheet, arguments);
            if (arg2 is TFlxFormulaErrorValue) return arg2;
            return workbook.CombineValues(arg1, arg2);
        }

        internal override object EvaluateErrorCheck(ParsedTokens ptgs, EvalContext pi, EvalOptions sheet, CellInfo arguments)
        {
            AreaCollection arg1 = null;
            object[,] dummy = null;
            var ferr = EvaluateReference(ptgs, pi, sheet, arguments, out arg1, out dummy, false);
            if ((int)ferr != 255) return ferr;

            AreaCollection arg2 = null;
            ferr = EvaluateReference(ptgs, pi, sheet, arguments, out arg2, out dummy, false);
            if ((int)ferr != 255) return ferr;

            arg1.Add(arg2);
            return arg1;
        }

        internal static readonly ReferenceListUnion Instance = new ReferenceListUnion();
    }
}
