namespace Veldabex.Core.Helper
{
    /// <summary>
    /// The item type ids (itemType_id) that certification rules tell apart.
    /// </summary>
    public enum Indentifiers
    {
        Seminar = 3,
        Module = 4,
        Document = 5
    }
}
