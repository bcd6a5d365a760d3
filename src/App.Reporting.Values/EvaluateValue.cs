/*
 * Wraps a compiled formula as a cell value. Evaluate runs the formula with the current position,
 * offsets, cell context and column offset, and reports the result with this value's format index.
 */
namespace App.Reporting.Values
{
    using FlexCel.Report;

    /// <summary>
    /// Returns the result of a formula.
    /// </summary>
    internal class EvaluateValue : CellValueBase
    {
        private CompiledFormula formula;

        internal EvaluateValue(string tagText, TOneCellValue parentValue, CompiledFormula compiledFormula)
            : base(tagText, TValueType.Evaluate, -1)
        {
            formula = compiledFormula;
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.Value = formula.Evaluate(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            evaluation.FormatIndex = FormatIndex;
        }
    }
}
