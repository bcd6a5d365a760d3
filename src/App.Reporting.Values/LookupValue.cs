/*
 * Finds a record of a named data set whose key columns match a search value and returns one column
 * of that record. CreateLookup splits the tag into a data set, key columns, a search value and a
 * result column. It takes a format from the tag's leading rich-text run and parses the search
 * value into its own cell value. The constructor checks the data set and the result column once.
 * Evaluate evaluates the search value, passes it to the table's Lookup as an array of keys, and
 * replaces carriage returns in text results.
 */
namespace App.Reporting.Values
{
    using FlexCel.Core;
    using FlexCel.Report;

    /// <summary>
    /// Looks up a value in a data set by one or more key columns.
    /// </summary>
    internal class LookupValue : CellValueBase
    {
        /// <summary>
        /// Evaluated on every call to produce the search value; this value disposes it.
        /// </summary>
        private TOneCellValue keyValue;
        private int resultColumn;
        private DataSetSource dataSource;
        /// <summary>
        /// Key column names kept exactly as given in the tag and passed unchanged to the table's
        /// Lookup.
        /// </summary>
        private string keyColumns;

        private LookupValue(string tagText, TOneCellValue parentValue, string dataSetName, string keyColumnNames, TOneCellValue searchValue, string resultColumnName, int formatIndex, FlexCelReport report, string errorTag)
            : base(tagText, TValueType.Lookup, formatIndex)
        {
            keyValue = searchValue;
            dataSource = report.TryGetDataSource(dataSetName);
            if (dataSource == null)
            {
                FlxMessages.ThrowException(FlxErr.ErrDataSetNotFound, dataSetName, errorTag);
            }

            resultColumn = dataSource.GetTable().GetColumn(resultColumnName);
            if (resultColumn < 0)
            {
                FlxMessages.ThrowException(FlxErr.ErrColumNotFound, resultColumnName, dataSetName);
            }

            keyColumns = keyColumnNames;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && keyValue != null)
                {
                    keyValue.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        internal static LookupValue CreateLookup(ExcelFile workbook, ReportContext context, ReportSection section, FlexCelReport report, TOneCellValue parentValue, TRichString tag, TRichString parameters)
        {
            TRichString[] parts = new TRichString[4];
            int argumentFormat = -1;
            ReportTagParser.SplitToArray(tag, parameters, parts);

            int formatIndex = -1;
            // A format is taken only when the first rich-text run starts at the tag's first
            // character. Otherwise the format index stays -1.
            if (tag.RTFRunCount > 0 && tag.RTFRun(0).FirstChar == 0)
            {
                formatIndex = tag.RTFRun(0).FontIndex;
            }

            return new LookupValue(
                tag.ToString(),
                parentValue,
                parts[0].ToString(),
                parts[1].ToString(),
                ReportTagParser.GetCellValue(ReportTagParser.ParseArgument(workbook, parts[2], ref argumentFormat), workbook, context, argumentFormat, section, report),
                parts[3].ToString(),
                formatIndex,
                report,
                tag.ToString());
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.FormatIndex = FormatIndex;
            // A separate evaluation keeps the search value and its format out of the caller's
            // result, while being built from the caller's cell context.
            EvaluationContext keyEvaluation = new EvaluationContext(evaluation.Context);
            keyValue.Evaluate(row, col, rowOffset, colOffset, keyEvaluation);

            object result = null;
            // An array result is used directly as the key list. Any other value is wrapped in a
            // one-element array, so a single key 42 becomes { 42 }.
            object[] keys = keyEvaluation.Value as object[];
            if (keys != null)
            {
                result = dataSource.GetTable().Lookup(resultColumn, keyColumns, keys);
            }
            else
            {
                VirtualDataTable table = dataSource.GetTable();
                result = table.Lookup(resultColumn, keyColumns, new object[] { keyEvaluation.Value });
            }

            // A lookup that returns null gives an empty value, and the text cleanup below is
            // skipped.
            if (result == null)
            {
                evaluation.Value = null;
                return;
            }

            object cleanValue = result;
            string text = cleanValue as string;
            // Carriage returns in text are replaced with spaces while line feeds remain, so
            // "a\r\nb" becomes "a \nb".
            if (text != null && text.IndexOf('\r') >= 0)
            {
                cleanValue = text.Replace('\r', ' ');
            }
            evaluation.Value = cleanValue;
        }
    }
}
