/*
 * Joins, in record order, the values of one column or of a value formula across the records of a
 * data set into a single string. CreateConcatenate splits the tag into a data set and column, a
 * separator, an optional value formula and an optional filter. It creates a full-data-set section
 * for the data set and compiles the formulas against that section. Evaluate rewinds the cursor and
 * skips filtered-out records and null values. It appends the text of each remaining value, with
 * the separator between consecutive values.
 */
namespace App.Reporting.Values
{
    using System;
    using System.Globalization;
    using System.Text;
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Joins the values of a column over a data set into one text.
    /// </summary>
    internal class ConcatenateAggregateValue : AggregateBase
    {
        /// <summary>
        /// Text placed between consecutive appended values, never before the first one or after the
        /// last.
        /// </summary>
        private string separator;

        private ConcatenateAggregateValue(string tagText, TOneCellValue parentValue, ReportSection section, int column, CompiledFormula valueFormula, CompiledFormula filterFormula, string filterText, string separatorText, TValueType valueType)
            : base(tagText, parentValue, section, column, valueFormula, filterFormula, filterText, valueType)
        {
            separator = separatorText;
        }

        internal static CellValueBase CreateConcatenate(ExcelFile workbook, ReportContext context, int formatIndex, TOneCellValue parentValue, TRichString tag, TRichString parameters, ReportSection parent, FlexCelReport report)
        {
            TRichString[] parts = new TRichString[4];
            ReportTagParser.SplitToArray(tag, parameters, parts, true);

            string dataSetName, columnName;
            TRichString remainder;
            DataSetCellValue.SplitDataSetTag(parts[0], out dataSetName, out columnName, out remainder, parts[2] != null);

            // A missing separator part defaults to a single space. Otherwise the part is unquoted
            // and converted to text with the invariant culture.
            string separatorText = parts[1] == null ? " " : Convert.ToString(ReportTagParser.UnquoteValue(parts[1]), CultureInfo.InvariantCulture);

            DataSetSource dataSource = report.GetDataSource(dataSetName, parts[0].ToString());
            // Each concatenate tag gets its own section, with a cursor created for it over the
            // full data set, attached to the parent when there is one.
            ReportSection section = new ReportSection(dataSource.CreateCursor(parent, report.Relations, report.ExtraRelations), parent, new TXlsCellRange(1, 1, 1, 1), dataSetName, WindowOption.FullDataSet, false, dataSetName, false);
            if (parent != null)
            {
                parent.GetChildren().Add(section);
            }

            CompiledFormula valueFormula = null;
            // Parts that are empty or only whitespace count as absent, so the formula stays null
            // and the plain column is read instead.
            if (parts[2] != null && parts[2].ToString().Trim().Length > 0)
            {
                valueFormula = new CompiledFormula(parts[2].ToString(), workbook, section, report, context);
            }

            CompiledFormula filterFormula = null;
            if (parts[3] != null && parts[3].ToString().Trim().Length > 0)
            {
                filterFormula = new CompiledFormula(parts[3].ToString(), workbook, section, report, context);
            }

            int column = -1;
            // The column is resolved by name only when there is no value formula; otherwise it
            // stays -1 and GetValue uses the formula.
            if (valueFormula == null)
            {
                column = section.GetRecordSource().GetColumn(columnName);
            }

            return new ConcatenateAggregateValue(tag.ToString(), parentValue, section, column, valueFormula, filterFormula, ValueConverter.ToString(parts[2]), separatorText, TValueType.Aggregate);
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.FormatIndex = FormatIndex;
            DataTableCursor cursor = range.GetRecordSource();
            // The cursor is rewound first because the loop below leaves it at the end, and a later
            // evaluation must start again from the first record.
            cursor.First();

            StringBuilder result = new StringBuilder();
            bool first = true;
            while (!cursor.Eof())
            {
                // The finally block advances the cursor even when a record is skipped with
                // continue, so a filtered or null record still moves the loop forward.
                try
                {
                    if (IsExcluded(cursor, row, col, rowOffset, colOffset, evaluation))
                    {
                        continue;
                    }

                    object value = GetValue(cursor, row, col, rowOffset, colOffset, evaluation);
                    if (Convert.IsDBNull(value) || value == null)
                    {
                        continue;
                    }

                    // The first flag, not the builder's length, decides whether to add the
                    // separator, so an empty text value still counts as a value. For values A,
                    // null and B with separator ", " the result is "A, B".
                    if (!first && separator != null)
                    {
                        result.Append(separator);
                    }
                    result.Append(value.ToString());
                    first = false;
                }
                finally
                {
                    cursor.Next();
                }
            }

            evaluation.Value = result.ToString();
        }
    }
}
