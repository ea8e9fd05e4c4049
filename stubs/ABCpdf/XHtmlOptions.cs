// Stand-in for WebSupergoo ABCpdf 11's HTML options.
namespace WebSupergoo.ABCpdf11
{
    public enum EngineType
    {
        Default,
        MSHtml,
        Gecko,
        Chrome
    }

    public class XHtmlOptions
    {
        public EngineType Engine { get; set; }
        public bool PageCacheEnabled { get; set; } = true;
        public int ImageQuality { get; set; }
    }
}
