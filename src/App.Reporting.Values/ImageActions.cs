/*
 * Cell values that pass image instructions to the fill step through the evaluation context.
 * ImageFitAction.Create reads up to four arguments from the tag: a row fit mode, a column fit
 * mode, and width and height expressions. The two expressions are parsed into cell values of their
 * own. The result is kept in a SizeOptions that Apply stores in context.ImageSizing.
 * ImageDeleteAction only sets context.DeleteImage. Both then run the base Apply.
 */
using FlexCel.Core;
using FlexCel.Report;

namespace App.Reporting.Values
{
    internal class ImageFitAction : CellValueBase
    {
        internal SizeOptions Sizing;

        private ImageFitAction(string tag, TOneCellValue next, PageOrder rowFit, PageOrder colFit, TOneCellValue width, TOneCellValue height)
            : base(tag, TValueType.ImgFit, -1)
        {
            Sizing = new SizeOptions(rowFit, colFit, width, height);
        }

        internal static ImageFitAction Create(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue next, TRichString tag, TRichString parameters)
        {
            PageOrder rowFit = PageOrder.None;
            PageOrder colFit = PageOrder.None;
            TOneCellValue width = null;
            TOneCellValue height = null;
            TRichString[] args = new TRichString[4];
            // The array has room for exactly four arguments; any that are absent stay null and
            // keep the defaults set above.
            ReportTagParser.SplitToArray(tag, parameters, args, true);
            if (args[0] != null)
            {
                rowFit = ParseRowFit(args[0].ToString());
            }
            if (args[1] != null)
            {
                colFit = ParseColFit(args[1].ToString());
            }
            // Each expression has its own position, starting at -1, which ParseArgument advances
            // by reference.
            int widthPosition = -1;
            int heightPosition = -1;
            if (args[2] != null)
            {
                width = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, args[2], ref widthPosition), workbook, context, widthPosition, section, report);
            }
            if (args[3] != null)
            {
                height = ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, args[3], ref heightPosition), workbook, context, heightPosition, section, report);
            }
            return new ImageFitAction(tag.ToString(), next, rowFit, colFit, width, height);
        }

        /// <summary>
        /// Null, empty or whitespace gives None. Only that check trims, so keywords must match
        /// exactly apart from case. An unknown word raises an error that names the in-row keyword.
        /// </summary>
        private static PageOrder ParseRowFit(string text)
        {
            if (text == null || text.Trim().Length == 0)
            {
                return PageOrder.None;
            }
            if (string.Equals(text, ReportTag.StrInRow, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.Fit;
            }
            if (string.Equals(text, ReportTag.StrDontGrow, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.DontGrow;
            }
            if (string.Equals(text, ReportTag.StrDontShrink, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.DontShrink;
            }
            FlxMessages.ThrowException((FlxErr)126, text, ReportTag.StrInRow);
            return PageOrder.None;
        }

        /// <summary>
        /// Same rules as ParseRowFit, with the in-column keyword standing for Fit.
        /// </summary>
        private static PageOrder ParseColFit(string text)
        {
            if (text == null || text.Trim().Length == 0)
            {
                return PageOrder.None;
            }
            if (string.Equals(text, ReportTag.StrInCol, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.Fit;
            }
            if (string.Equals(text, ReportTag.StrDontGrow, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.DontGrow;
            }
            if (string.Equals(text, ReportTag.StrDontShrink, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return PageOrder.DontShrink;
            }
            FlxMessages.ThrowException((FlxErr)126, text, ReportTag.StrInCol);
            return PageOrder.None;
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            // Replaces any sizing an earlier value put in the context.
            context.ImageSizing = Sizing;
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }

    internal class ImageDeleteAction : CellValueBase
    {
        internal ImageDeleteAction(string tag, TOneCellValue next)
            : base(tag, TValueType.ImgDelete, -1)
        {
        }

        protected override void Apply(int row, int col, int rowOffset, int colOffset, EvaluationContext context)
        {
            context.DeleteImage = true;
            base.Apply(row, col, rowOffset, colOffset, context);
        }
    }
}
