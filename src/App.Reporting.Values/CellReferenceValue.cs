/*
 * Resolves a reference tag into a value read from one record of a data set. The tag gives a data
 * set, a row, a column and an optional default. CreateCellReference checks the parts and looks for
 * the named data set among the sections reachable from the parent; if none fits, it registers a
 * new full-data-set section under the parent. It then compiles the row and column formulas.
 * Evaluate computes a row number and a column given either as a number or as a name, then reads
 * that cell from the section's cursor, returning the default when the position is outside the data
 * and a default exists.
 */
namespace App.Reporting.Values
{
    using System;
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Returns the value at a given row and column of a data set.
    /// </summary>
    internal class CellReferenceValue : CellValueBase
    {
        protected ReportSection range;
        protected CompiledFormula columnExpression;
        protected CompiledFormula rowExpression;
        /// <summary>
        /// Text returned when the row or column falls outside the data; null when the tag has no
        /// fourth part.
        /// </summary>
        private TRichString defaultValue;

        protected CellReferenceValue(string tagText, TOneCellValue parentValue, ReportSection section, CompiledFormula rowFormula, CompiledFormula columnFormula, TRichString defaultText, TValueType valueType)
            : base(tagText, valueType, -1)
        {
            range = section;
            columnExpression = columnFormula;
            rowExpression = rowFormula;
            defaultValue = defaultText;
        }

        internal static CellValueBase CreateCellReference(ExcelFile workbook, ReportContext context, int formatIndex, TOneCellValue parentValue, TRichString tag, TRichString parameters, ReportSection parent, FlexCelReport report)
        {
            TRichString[] parts = new TRichString[4];
            ReportTagParser.SplitToArray(tag, parameters, parts, true);

            // The first three parts must be present, while the default is optional. An empty row
            // text is still accepted and leaves the row formula null, so the cursor's current
            // position is used.
            if (parts[0] == null || parts[1] == null || parts[2] == null)
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidRefTag, tag.ToString());
            }

            string dataSetName = parts[0].ToString().Trim();
            string rowText = parts[1].ToString().Trim();
            string columnText = parts[2].ToString().Trim();

            if (dataSetName.Length == 0 || columnText.Length == 0)
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidRefTag, tag.ToString());
            }

            ReportSection section = parent;
            // Walks the chain of sections starting at the parent, comparing the data set name with
            // each section's report tag case-insensitively under the current culture. A matching
            // band therefore lends its own cursor and current record.
            while (section != null && !string.Equals(section.GetReportTag(), dataSetName, StringComparison.CurrentCultureIgnoreCase))
            {
                section = section.GetNextSection();
            }

            DataSetSource dataSource;
            // When no section matches, or the match has no record source, a new section over the
            // whole data set is created and added to the parent's children.
            if (section == null || section.GetRecordSource() == null)
            {
                dataSource = report.GetDataSource(dataSetName, dataSetName);
                section = new ReportSection(dataSource.CreateCursor(parent, report.Relations, report.ExtraRelations), parent, new TXlsCellRange(1, 1, 1, 1), dataSetName, WindowOption.FullDataSet, false, dataSetName, false);
                parent.GetChildren().Add(section);
            }

            CompiledFormula rowFormula = string.IsNullOrEmpty(rowText) ? null : new CompiledFormula(rowText, workbook, parent, report, context);
            CompiledFormula columnFormula = new CompiledFormula(columnText, workbook, parent, report, context);
            return new CellReferenceValue(tag.ToString(), parentValue, section, rowFormula, columnFormula, parts[3], TValueType.Aggregate);
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            evaluation.FormatIndex = FormatIndex;
            DataTableCursor cursor = range.GetRecordSource();

            // Without a row formula the cursor's current position is used, boxed as a double so it
            // passes the same type check as a formula result.
            object rowValue = rowExpression == null
                ? (double)range.GetRecordSource().Position
                : rowExpression.Evaluate(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            if (!(rowValue is double))
            {
                FlxMessages.ThrowException(FlxErr.ErrInvalidRowNumber, ValueConverter.ToString(rowValue));
            }

            // Convert.ToInt32 rounds to the nearest integer with halves going to the even number,
            // so a row of 2.5 becomes 2 and 3.5 becomes 4.
            int dataRow = Convert.ToInt32(rowValue);
            int dataColumn = -1;
            object columnValue = columnExpression.Evaluate(row, col, rowOffset, colOffset, evaluation.Context, evaluation.ColumnOffset);
            // A numeric column result is used directly as an index; any other result is converted
            // to text and looked up as a column name.
            if (columnValue is double)
            {
                dataColumn = Convert.ToInt32(columnValue);
            }
            else
            {
                dataColumn = cursor.GetColumn(ValueConverter.ToString(columnValue));
            }

            // Rows are checked against the record count and columns against the column count. With
            // 10 records, a row of 10 is out of range and yields the default text when one was
            // given.
            if (dataRow < 0 || dataRow >= cursor.GetRecordCount() || dataColumn < 0 || dataColumn >= cursor.ColumnCount)
            {
                if (defaultValue != null)
                {
                    evaluation.Value = defaultValue;
                    return;
                }
            }

            evaluation.Value = cursor.GetValueAt(dataRow, dataColumn);
        }
    }
}
