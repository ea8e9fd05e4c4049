namespace Veldabex.Core.Enums
{
    /// <summary>
    /// File format of an exported list.
    /// </summary>
    public enum ExportFormat
    {
        Pdf,
        Excel,
        Csv
    }
}
