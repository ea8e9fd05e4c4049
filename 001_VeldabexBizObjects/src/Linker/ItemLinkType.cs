namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// What a link to an object opens: its info page, the object itself, its execution (in a new
    /// window with ExecuteNew), or what the object's kind does by default (Auto).
    /// </summary>
    public enum ItemLinkType
    {
        Auto,
        Info,
        Direct,
        Execute,
        ExecuteNew
    }
}
