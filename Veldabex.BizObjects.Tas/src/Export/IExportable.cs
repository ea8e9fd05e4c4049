using System.Collections.Generic;
using System.IO;
using Veldabex.BizObjects;
using Veldabex.Export.Helper;

namespace Export
{
    /// <summary>
    /// An object that writes itself to an export file of the given format.
    /// </summary>
    public interface IExportable
    {
        void Export(Mandator mandator, AppUser user, ExportFormat format, List<object> parameters, MemoryStream outputStream, out string mimeType);
    }
}
