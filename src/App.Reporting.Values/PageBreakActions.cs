/*
 * Cell values that act on page breaks. The horizontal and vertical actions insert a break in the
 * workbook just past the tag's row or column, shifted by the offsets. The auto action carries two
 * optional percentages, a break percent and a page scale. Parse splits the tag parameters and
 * allows at most two. The constructor validates both values, and Apply copies them into the
 * context.
 */
using System.Collections.Generic;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Report;
using Support;

namespace App.Reporting.Values
{
    internal class HorizontalPageBreakAction : CellValueBase
    {
        internal HorizontalPageBreakAction(string tag, TOneCellValue next)
            : base(tag, TValueType.HPageBreak, -1)
        {
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.Workbook != null)
            {
                // The zero-based row becomes one-based and shifted: row 9 with rowOffset 3 gives
                // 13.
                context.Workbook.InsertHPageBreak(row + 1 + rowOffset, true);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class VerticalPageBreakAction : CellValueBase
    {
        internal VerticalPageBreakAction(string tag, TOneCellValue next)
            : base(tag, TValueType.VPageBreak, -1)
        {
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            if (context.Workbook != null)
            {
                // Same conversion for columns: col 2 with colOffset 1 gives 4.
                context.Workbook.InsertVPageBreak(col + 1 + colOffset, true);
            }
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class AutoPageBreaksAction : CellValueBase
    {
        private int pageScale;
        private int percent;

        internal AutoPageBreaksAction(string tag, TOneCellValue next, string percentText, string pageScaleText)
            : base(tag, TValueType.AutoPageBreaks, -1)
        {
            percent = GetValue(percentText, 20, FlxErr.ErrInvalidAutoPageBreaksPercent);
            pageScale = GetValue(pageScaleText, 95, FlxErr.ErrInvalidAutoPageBreaksPageScale);
        }

        /// <summary>
        /// Null or empty text gives the default. Other text is parsed with the invariant culture
        /// and cut toward zero by the cast, so "37.9" gives 37. Text that is not a number, or a
        /// result outside 0 to 100, raises the given error.
        /// </summary>
        private static int GetValue(string text, int defaultValue, FlxErr error)
        {
            int result = -1;
            if (text == null || text.Length == 0)
            {
                result = defaultValue;
            }
            else
            {
                double value = 0d;
                if (RuntimeCompat.TryParseNumber(text, CultureInfo.InvariantCulture, out value))
                {
                    result = (int)value;
                }
                else
                {
                    FlxMessages.ThrowException(error, text);
                }
            }
            if (result < 0 || result > 100)
            {
                FlxMessages.ThrowException(error, text);
            }
            return result;
        }

        internal static AutoPageBreaksAction Parse(TRichString tag, TOneCellValue next, TRichString parameters)
        {
            List<TRichString> args = new List<TRichString>();
            ReportTagParser.SplitToList(tag, parameters, args);
            // More than two arguments raises an error; missing ones become null, so the defaults
            // of 20 and 95 apply.
            if (args.Count > 2)
            {
                FlxMessages.ThrowException((FlxErr)26, tag);
            }
            string percentText = args.Count < 1 ? null : ValueConverter.ToString(args[0]);
            string pageScaleText = args.Count < 2 ? null : ValueConverter.ToString(args[1]);
            return new AutoPageBreaksAction(tag.ToString(), next, percentText, pageScaleText);
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            // The base Apply runs first here and the context values are set after it, unlike the
            // page-break actions above.
            base.Apply(row, col, rowOffset, colOffset, context);
            context.AutoPageBreaksPercent = percent;
            context.AutoPageBreaksPageScale = pageScale;
        }
    }
}
