/*
 * Contract for exporting data in a given format into a memory stream, reporting the result's MIME
 * type.
 */
using System.Collections.Generic;
using System.IO;
using Veldabex.BizObjects;

namespace Export
{
    public interface IExportable
    {
        void Export(Mandator mandator, AppUser user, Veldabex.Export.Helper.ExportFormat format, List<object> parameters, MemoryStream outputStream, out string mimeType);
    }
}
