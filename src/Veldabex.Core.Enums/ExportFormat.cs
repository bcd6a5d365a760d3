namespace Veldabex.Core.Enums
{
    // The export formats, copied here from Veldabex.Export.Helper.ExportFormat (see its Obsolete note)
    public enum ExportFormat
    {
        /// <summary>
        /// Keep these numbers in step with Veldabex.Export.Helper.ExportFormat.
        /// </summary>
        EXCEL = 0,
        CSV = 1,
        PDF = 2,
        XML = 3,
        EXCEL_PDF = 4
    }
}
