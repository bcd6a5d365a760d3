/*
 * Makes a tag stand for the content of another template cell, optionally on another sheet, by
 * parsing that cell's content into its own cell value. CreateExternalCell switches the workbook's
 * active sheet to read the referenced cell and records the reference in the report context to
 * detect cycles. It restores the original active sheet whether or not parsing succeeds. Evaluate
 * and ResolveValue both delegate to the wrapped value, which this value disposes.
 */
namespace App.Reporting.Values
{
    using System.Globalization;
    using FlexCel.Core;
    using FlexCel.Report;
    using Support;

    /// <summary>
    /// Returns the value of another cell of the template.
    /// </summary>
    internal class ExternalCellValue : CellValueBase
    {
        private TOneCellValue cellValue;

        internal ExternalCellValue(string tagText, TOneCellValue parentValue, TOneCellValue referencedValue, int formatIndex)
            : base(tagText, TValueType.Equal, formatIndex)
        {
            cellValue = referencedValue;
        }

        internal static ExternalCellValue CreateExternalCell(ExcelFile workbook, ReportContext context, int formatIndex, ReportSection section, FlexCelReport report, string tagText, TOneCellValue parentValue, TRichString reference, int valueFormatIndex)
        {
            string cellReference = reference.ToString();
            int activeSheet = workbook.ActiveSheet;
            // The active sheet is changed while reading, so the finally block restores it even
            // when parsing fails or a circular reference is raised.
            try
            {
                string sheetSeparator = TFormulaMessages.TokenString(TFormulaToken.fmExternalRef);
                int separatorPosition = cellReference.IndexOf(sheetSeparator);
                // Text before the external reference token names the sheet and the rest is the
                // cell address. Without the token, the current active sheet is read.
                if (separatorPosition >= 0)
                {
                    workbook.ActiveSheetByName = cellReference.Substring(0, separatorPosition);
                    cellReference = cellReference.Substring(separatorPosition + 1);
                }

                TCellAddress address = new TCellAddress(cellReference);
                // The key joins the upper-cased sheet name, the token and the cell address, so
                // references that differ only in the case of the sheet name map to the same key.
                string fullReference = workbook.SheetName.ToUpper(CultureInfo.InvariantCulture) + sheetSeparator + address.CellRef;
                // A key already present in the context's Strings is reported as a circular
                // reference. Otherwise it is added before the referenced cell is parsed, so a
                // nested reference back to the same cell is caught.
                if (context.Strings.ContainsKey(fullReference))
                {
                    FlxMessages.ThrowException(FlxErr.ErrCircularReference, fullReference);
                }
                context.Strings.Add(fullReference, fullReference);

                return new ExternalCellValue(tagText, parentValue, ReportTagParser.GetCellValue(workbook.GetCellValue(address.Row, address.Col), workbook, context, formatIndex, section, report), valueFormatIndex);
            }
            finally
            {
                workbook.ActiveSheet = activeSheet;
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && cellValue != null)
                {
                    cellValue.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        protected override void Evaluate(int row, int col, int rowOffset, int colOffset, EvaluationContext evaluation)
        {
            // The format index is set before delegating, so any format the wrapped value sets
            // replaces it.
            evaluation.FormatIndex = FormatIndex;
            cellValue.Evaluate(row, col, rowOffset, colOffset, evaluation);
        }

        internal override TOneCellValue ResolveValue(int row, int col, int rowOffset, int colOffset, CellContext cellContext, int columnOffset)
        {
            return cellValue;
        }
    }
}
