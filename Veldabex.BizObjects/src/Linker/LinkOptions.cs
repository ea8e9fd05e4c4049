namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// How a generated link is to be opened.
    /// </summary>
    public class LinkOptions
    {
        /// <summary>The link opens in an overlay (lightbox) on the page.</summary>
        public bool IsOverlay { get; set; }

        /// <summary>The player start: its address and its window options.</summary>
        public string[] ExecParams { get; set; }
    }
}
