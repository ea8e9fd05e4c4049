namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// The kind of link a generator is asked for: the item's info page, the info page that starts
    /// the item (Direct), or the item itself (Execute, ExecuteNew for the new player pages).
    /// </summary>
    public enum ItemLinkType
    {
        Auto = 0,
        Info = 1,
        Direct = 2,
        Execute = 3,
        ExecuteNew = 4,
        /// <summary>The info link spelled out in full, as a page outside the desktop uses it.</summary>
        LongLink = Info
    }
}
