/*
 * Merges a block of cells when the tag is applied. If the tag text names a workbook named range,
 * the bounds are fixed at construction. Otherwise the text is parsed into a cell value that is
 * evaluated on every Apply. Its result is tried as a named range first and then as one or two cell
 * addresses joined by the formula range separator. The bounds are held in fields, shifted by the
 * offsets and passed to MergeCells.
 */
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
    internal class MergeRangeAction : CellValueBase
    {
        private int top;
        private int left;
        private int bottom;
        private int right;
        private TOneCellValue rangeValue;

        internal MergeRangeAction(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, string tag, TOneCellValue next, string range)
            : base(tag, TValueType.MergeRange, -1)
        {
            if (TryReadNamedRange(workbook, range))
            {
                return;
            }
            int position = -1;
            rangeValue = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, new TRichString(range), ref position), workbook, context, position, section, report);
        }

        /// <summary>
        /// Tries the name with the active sheet as the last argument, then with 0; on a match it
        /// copies the bounds into the fields, otherwise it leaves them untouched and returns false.
        /// </summary>
        private bool TryReadNamedRange(ExcelFile workbook, string name)
        {
            TXlsNamedRange namedRange = workbook.GetNamedRange(name, -1, workbook.ActiveSheet);
            if (namedRange == null)
            {
                namedRange = workbook.GetNamedRange(name, -1, 0);
            }
            if (namedRange != null)
            {
                top = namedRange.Top;
                left = namedRange.Left;
                bottom = namedRange.Bottom;
                right = namedRange.Right;
                return true;
            }
            return false;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (rangeValue != null)
            {
                EvaluationContext result = new EvaluationContext();
                // Evaluated into a fresh context with zero offsets, so only the resulting value is
                // used.
                rangeValue.Evaluate(row, col, 0, 0, result);
                string rangeText = ValueConverter.ToString(result.Value);
                if (!TryReadNamedRange(context.Workbook, rangeText))
                {
                    string[] parts = rangeText.Split(new char[] { TFormulaMessages.TokenChar(TFormulaToken.fmRangeSep) });
                    // One part means a single cell, whose address supplies both corners; two parts
                    // give the top-left and bottom-right corners; any other count raises an error.
                    if (parts == null || parts.Length != 2 && parts.Length != 1)
                    {
                        FlxMessages.ThrowException((FlxErr)21, rangeText);
                    }
                    TCellAddress address = new TCellAddress(parts[0]);
                    top = address.Row;
                    left = address.Col;
                    if (parts.Length > 1)
                    {
                        address = new TCellAddress(parts[1]);
                    }
                    bottom = address.Row;
                    right = address.Col;
                }
            }
            // Fields read from a named range are reused on every Apply; fields from an expression
            // are rewritten each time before the offsets are added.
            if (context.Workbook != null)
            {
                context.Workbook.MergeCells(top + rowOffset, left + colOffset, bottom + rowOffset, right + colOffset);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }
}
