/*
 * Turns an include tag into an included template that is registered as a region at this cell.
 * CreateInclude evaluates the first three arguments as tags and asks the report's GetInclude event
 * for the template data, loading it itself when the handler supplies none. It then validates the
 * static or dynamic mode and the row and column copy mode before building the template one include
 * level deeper. Evaluate adds an include region for this cell to the evaluation's list when that
 * list exists. Dispose releases the template and clears the reference.
 */
namespace App.Reporting.Values
{
    using System;
    using System.Globalization;
    using FlexCel.Core;
    using FlexCel.Report;

    /// <summary>
    /// Includes another report template inside the current one.
    /// </summary>
    internal class IncludeValue : CellValueBase
    {
        internal IncludedTemplate template;
        private bool copyRows;
        private bool copyColumns;

        internal IncludeValue(string tagText, TOneCellValue parentValue, IncludedTemplate includedTemplate, bool includeCopyRows, bool includeCopyColumns)
            : base(tagText, TValueType.Include, -1)
        {
            template = includedTemplate;
            copyRows = includeCopyRows;
            copyColumns = includeCopyColumns;
        }

        internal static IncludeValue CreateInclude(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue parentValue, TRichString tag, TRichString parameters)
        {
            TRichString[] parts = new TRichString[5];
            ReportTagParser.SplitToArray(tag, parameters, parts, true);

            // The first three arguments are required. Each may itself be a tag, so it is evaluated
            // once with zero position and offsets and then replaced by the text of its result.
            for (int i = 0; i < 3; i++)
            {
                if (parts[i] == null)
                {
                    FlxMessages.ThrowException(FlxErr.ErrMissingArgs, "<#include>[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                }

                TOneCellValue partValue = ReportTagParser.GetCellValue(parts[i].ToString(), workbook, context, -1, section, report);
                if (partValue != null)
                {
                    EvaluationContext partEvaluation = new EvaluationContext();
                    partValue.Evaluate(0, 0, 0, 0, partEvaluation);
                    if (partEvaluation != null)
                    {
                        parts[i] = new TRichString(Convert.ToString(partEvaluation.Value));
                    }
                }
            }

            GetIncludeEventArgs includeArgs = new GetIncludeEventArgs(workbook, parts[0].ToString(), null);
            // When a handler supplies data, that data is used and the file name is cleared; only
            // when no handler supplies data is the template loaded through LoadIncludeData.
            report.OnGetInclude(includeArgs);
            if (includeArgs.IncludeData == null)
            {
                includeArgs.IncludeData = IncludedTemplate.LoadIncludeData(includeArgs, workbook);
            }
            else
            {
                includeArgs.FileName = string.Empty;
            }

            string includeMode = parts[3] == null ? string.Empty : parts[3].ToString(CultureInfo.InvariantCulture);
            bool isStatic = string.Equals(includeMode, ReportTag.StrStaticInclude, StringComparison.InvariantCultureIgnoreCase);
            // An empty mode counts as dynamic, so static must be asked for by name. Both names are
            // matched case-insensitively with the invariant culture.
            bool isDynamic = includeMode.Length == 0 || string.Equals(includeMode, ReportTag.StrDynamicInclude, StringComparison.InvariantCultureIgnoreCase);
            if (!isStatic && !isDynamic)
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidIncludeStatic, includeMode, ReportTag.StrStaticInclude, ReportTag.StrDynamicInclude);
            }

            string copyMode = parts[4] == null ? string.Empty : parts[4].ToString(CultureInfo.InvariantCulture);
            bool copyFullRows = string.Equals(copyMode, ReportTag.StrCopyRows, StringComparison.InvariantCultureIgnoreCase);
            bool copyFullColumns = string.Equals(copyMode, ReportTag.StrCopyCols, StringComparison.InvariantCultureIgnoreCase);
            bool copyRowsAndColumns = string.Equals(copyMode, ReportTag.StrCopyRowsAndCols, StringComparison.InvariantCultureIgnoreCase);
            // An empty copy mode is allowed and copies neither full rows nor full columns. The
            // combined mode sets both flags, and any other text raises an error listing the three
            // valid names.
            if (copyMode.Length > 0 && !copyFullRows && !copyFullColumns && !copyRowsAndColumns)
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidIncludeRowCol, copyMode, ReportTag.StrCopyRows, ReportTag.StrCopyCols, ReportTag.StrCopyRowsAndCols);
            }

            return new IncludeValue(
                tag.ToString(),
                parentValue,
                new IncludedTemplate(includeArgs.IncludeData, parts[1].ToString(), ReportTagParser.ParseRangeKind(parts[2].ToString(), tag.ToString()), section, parameters.ToString(), report.GetIncludeLevel() + 1, report.GetDataSources(), includeArgs.FileName, isStatic, report),
                copyFullRows || copyRowsAndColumns,
                copyFullColumns || copyRowsAndColumns);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (template != null)
                    {
                        template.Dispose();
                    }
                    template = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            base.Evaluate(row, col, rowOffset, colOffset, evaluation);
            if (evaluation.IncludeRegions != null)
            {
                // The region is stored one past the given row and column; for example, row 4 and
                // column 2 are stored as 5 and 3.
                evaluation.IncludeRegions.Add(new IncludeRegion(template, row + 1, col + 1, copyRows, copyColumns));
            }
        }
    }
}
