/*
 * Holds the shared state and per-record helpers that aggregate values use while walking a data
 * set's cursor. A derived value's Evaluate moves the cursor through the records and calls
 * IsExcluded to skip records that the filter formula rejects. It calls GetValue to read each
 * remaining record, either through the value formula or from a fixed column. The evaluation's
 * column offset is added to the stored column, so the same tag can read shifted columns.
 */
namespace App.Reporting.Values
{
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Common base for values that run over all the records of a data set.
    /// </summary>
    internal abstract class AggregateBase : CellValueBase
    {
        /// <summary>
        /// Column index in the data set. The factories shown store -1 here when a value formula is
        /// used instead, and GetColumnOffset passes negative values through unchanged.
        /// </summary>
        protected int columnOffset;
        protected ReportSection range;
        protected CompiledFormula valueExpression;
        protected CompiledFormula criteria;
        protected string criteriaText;

        protected AggregateBase(string tagText, TOneCellValue parentValue, ReportSection section, int column, CompiledFormula valueFormula, CompiledFormula filterFormula, string filterText, TValueType valueType)
            : base(tagText, valueType, -1)
        {
            columnOffset = column;
            range = section;
            valueExpression = valueFormula;
            criteria = filterFormula;
            criteriaText = filterText;
        }

        /// <summary>
        /// A value formula, when present, takes priority over the column; otherwise the cursor's
        /// current record is read at the shifted column.
        /// </summary>
        protected object GetValue(DataTableCursor cursor, int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            if (valueExpression != null)
            {
                return valueExpression.Evaluate(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            }

            int column = GetColumnOffset(evaluation);
            return cursor.GetValue(column);
        }

        protected int GetColumnOffset(EvaluationContext evaluation)
        {
            // Negative offsets are kept as they are, so a missing column is not shifted into a
            // valid index. Column 2 with an evaluation offset of 3 reads column 5, but -1 stays
            // -1.
            int column = columnOffset < 0 ? columnOffset : columnOffset + evaluation.ColumnOffset;
            return column;
        }

        protected bool IsExcluded(DataTableCursor cursor, int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            if (criteria == null)
            {
                return false;
            }

            object filterResult = criteria.Evaluate(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            bool included;
            // The filter result must convert to a boolean, and a record is excluded when it
            // converts to false. A non-boolean result raises an invalid filter error naming the
            // filter text.
            if (FormulaNode.TryConvertToBoolean(filterResult, out included))
            {
                return !included;
            }

            FlxMessages.ThrowException(FlxErr.ErrInvalidFilter, criteriaText);
            return false;
        }
    }
}
