namespace Veldabex.Export.Helper
{
    /// <summary>
    /// The file format an IExportable writes.
    /// </summary>
    public enum ExportFormat
    {
        Xls,
        Csv,
        Pdf
    }
}
