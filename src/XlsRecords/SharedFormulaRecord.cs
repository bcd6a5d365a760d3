/*
 * Loads a shared formula. A missing sheet layout or a missing pending key reports an invalid file.
 * Otherwise a cache entry is built from the record bytes (length word at 8, formula from offset
 * 10), added to the sheet settings, and its formula is handed to the layout for the current row.
 */
namespace XlsRecords
{
    internal class SharedFormulaRecord : XlsRecords.BiffRecord2
    {
        internal SharedFormulaRecord(int recordId, byte[] data) : base(recordId, data)
        {
        }

        internal override void Accept(XlsRecords.ChartBuildContext context, int row, XlsRecords.XlsWriterBase writer, ref XlsRecords.SheetEntry sheet)
        {
            if (sheet.Layout == null)
            {
                XlsRecords.ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid, new object[0]);
            }
            ulong key;
            if (!sheet.Layout.TryGetSharedFormulaKey(out key))
            {
                XlsRecords.ErrorHandler.ThrowException(FlexCel.XlsAdapter.XlsErr.ErrExcelInvalid, new object[0]);
            }
            XlsRecords.FormulaCacheEntry entry = new XlsRecords.FormulaCacheEntry(writer.formats, key, this.fData, 10, this.GetWord(8), context.OwnerWorkbook.FormulaOptions);
            sheet.GetSettings().Add(entry);
            sheet.Layout.SetSharedFormula(entry.Formula, row, writer.RecordFormat);
        }
    }

}
