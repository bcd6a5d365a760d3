/*
 * Cell values that queue deletions by adding a range to the context's DeleteRanges list when
 * applied, doing nothing when that list is null, and then run the base Apply. The row and column
 * actions build a fresh range anchored just past the tag's own zero-based position and keep the
 * stored extent from the tag. The range action adds its stored range unchanged. All three are
 * built with section index -1.
 */
using FlexCel.Report;

namespace App.Reporting.Values
{
    internal class DeleteRowAction : CellValueBase
    {
        private RowDeleteAction rowRange;

        internal DeleteRowAction(string tag, TOneCellValue next, RowDeleteAction range)
            : base(tag, TValueType.DeleteRow, -1)
        {
            rowRange = range;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.DeleteRanges != null)
            {
                // The zero-based row becomes one-based, so a tag on row 4 yields a range starting
                // at 5 with the stored Left and Width.
                RowDeleteAction range = new RowDeleteAction(row + 1, rowRange.Left, rowRange.Width);
                context.DeleteRanges.Add(range);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class DeleteColumnAction : CellValueBase
    {
        private ColumnDeleteAction colRange;

        internal DeleteColumnAction(string tag, TOneCellValue next, ColumnDeleteAction range)
            : base(tag, TValueType.DeleteCol, -1)
        {
            colRange = range;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.DeleteRanges != null)
            {
                // The zero-based column becomes one-based, keeping the stored Top and Height.
                ColumnDeleteAction range = new ColumnDeleteAction(col + 1, colRange.Top, colRange.Height);
                context.DeleteRanges.Add(range);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class DeleteRangeAction : CellValueBase
    {
        internal RangeDeleteAction Range;

        internal DeleteRangeAction(string tag, TOneCellValue next, RangeDeleteAction range)
            : base(tag, TValueType.DeleteRange, -1)
        {
            Range = range;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.DeleteRanges != null)
            {
                // Added as stored, with no row or column offset applied.
                context.DeleteRanges.Add(Range);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }
}
