/*
 * Chooses between two cell values by a compiled boolean condition. CreateIf splits the tag into a
 * condition, a true part and a false part, compiles the condition, and parses each branch starting
 * from its own copy of the caller's format index. Evaluate picks a branch through ResolveValue and
 * records in the cell context whether the condition held. It then evaluates only the chosen branch
 * into the same evaluation.
 */
namespace App.Reporting.Values
{
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Returns one of two values depending on a condition.
    /// </summary>
    internal class IfValue : CellValueBase
    {
        /// <summary>
        /// Source text of the condition, used as the key when the outcome is recorded in the cell
        /// context.
        /// </summary>
        private string conditionText;
        private CompiledFormula condition;
        private TOneCellValue trueValue;
        private TOneCellValue falseValue;

        internal IfValue(string tagText, TOneCellValue parentValue, string conditionFormulaText, CompiledFormula conditionFormula, TOneCellValue valueIfTrue, TOneCellValue valueIfFalse)
            : base(tagText, TValueType.IF, -1)
        {
            condition = conditionFormula;
            trueValue = valueIfTrue;
            falseValue = valueIfFalse;
            conditionText = conditionFormulaText;
        }

        internal static IfValue CreateIf(ExcelFile workbook, ReportContext context, int formatIndex, ReportSection section, FlexCelReport report, TOneCellValue parentValue, TRichString tag, TRichString parameters)
        {
            TRichString[] parts = new TRichString[3];
            ReportTagParser.SplitToArray(tag, parameters, parts);

            // Separate copies keep a format found while parsing one branch from changing the
            // starting format of the other.
            int trueFormat = formatIndex;
            int falseFormat = formatIndex;
            return new IfValue(
                tag.ToString(),
                parentValue,
                parts[0].ToString(),
                new CompiledFormula(parts[0].ToString(), workbook, section, report, context),
                ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, parts[1], ref trueFormat), workbook, context, trueFormat, section, report),
                ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, parts[2], ref falseFormat), workbook, context, falseFormat, section, report));
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (trueValue != null)
                    {
                        trueValue.Dispose();
                    }
                    if (falseValue != null)
                    {
                        falseValue.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            // The base evaluation runs first and the chosen branch then writes into the same
            // evaluation, so anything the branch sets replaces what the base step set.
            base.Evaluate(row, col, rowOffset, colOffset, evaluation);
            TOneCellValue selected = ResolveValue(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            if (evaluation.Context != null)
            {
                // The stored flag is true exactly when the true branch was selected. For a
                // condition text A>1 that holds, the context receives "A>1" with true.
                evaluation.Context.Add(conditionText, ReferenceEquals(selected, trueValue));
            }
            selected.Evaluate(row, col, rowOffset, colOffset, evaluation);
        }

        internal override TOneCellValue ResolveValue(int row, int col, int rowOffset, int colOffset, CellContext cellContext, int columnOffset)
        {
            // Only the condition is evaluated here, so callers can find out which branch applies
            // without evaluating that branch.
            if (condition.EvaluateBoolean(row, col, rowOffset, colOffset, cellContext, columnOffset))
            {
                return trueValue;
            }
            return falseValue;
        }
    }
}
