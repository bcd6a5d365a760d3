/*
 * Produces the column captions of a named data set as one value spanning several columns. The
 * constructor looks up the data set and opens a cursor on its table once. Evaluate asks that
 * cursor for the captions shifted by the evaluation's column offset and reports how many columns
 * the value covers. Dispose releases the cursor.
 */
namespace App.Reporting.Values
{
    using FlexCel.Core;
    using FlexCel.Report;

    /// <summary>
    /// Returns the captions of all the columns of a data set.
    /// </summary>
    internal class DataSetCaptionsValue : CellValueBase
    {
        private DataTableCursor dataCursor;

        internal DataSetCaptionsValue(string tagText, TOneCellValue parentValue, string dataSetName, int formatIndex, FlexCelReport report)
            : base(tagText, TValueType.FullDataSetCaptions, formatIndex)
        {
            DataSetSource dataSource = report.TryGetDataSource(dataSetName);
            if (dataSource == null)
            {
                // An unknown data set and a data set without a table both raise the same not-found
                // error, with an empty second argument.
                FlxMessages.ThrowException(FlxErr.ErrDataSetNotFound, dataSetName, string.Empty);
            }

            VirtualDataTable table = dataSource.GetTable();
            if (table == null)
            {
                FlxMessages.ThrowException(FlxErr.ErrDataSetNotFound, dataSetName, string.Empty);
            }

            dataCursor = new DataTableCursor(dataSetName, table, report.Relations, report.ExtraRelations, null, string.Empty, report);
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            base.Evaluate(row, col, rowOffset, colOffset, evaluation);
            // With no columns the value is null, but the column count of zero is still reported
            // below.
            if (dataCursor.ColumnCount > 0)
            {
                evaluation.Value = dataCursor.GetCaptions(evaluation.ColumnOffset);
            }
            else
            {
                evaluation.Value = null;
            }
            evaluation.ValueColumnCount = dataCursor.ColumnCount;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && dataCursor != null)
                {
                    dataCursor.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
