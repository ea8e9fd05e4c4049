using System.Text.RegularExpressions;
using System.Web;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Turns HTML texts (rich-text fields, resources) into plain text and back.
    /// </summary>
    public static class HtmlStringTools
    {
        /// <summary>
        /// What StripHTML does with a text. keepHTML (the default value) returns it unchanged;
        /// every other mode removes the markup and decodes entities, where Simple and Default keep
        /// line breaks (br, p, div, li) as new lines and Complete also joins all white space.
        /// </summary>
        public enum EStripType
        {
            keepHTML = 0,
            noHTML,
            Simple,
            Default,
            Html,
            StripHtml,
            Strip_Markup,
            Complete
        }

        private static readonly Regex LineBreakTags = new Regex(@"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|tr|h[1-6])\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NonContent = new Regex(@"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex WhiteSpace = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly Regex BlankLines = new Regex(@"[ \t]*\n[ \t\n]*", RegexOptions.Compiled);

        public static string StripHTML(string text, EStripType stripType)
        {
            if (string.IsNullOrEmpty(text) || stripType == EStripType.keepHTML)
            {
                return text;
            }
            text = NonContent.Replace(text, string.Empty);
            var keepLines = stripType == EStripType.Simple || stripType == EStripType.Default;
            text = LineBreakTags.Replace(text, keepLines ? "\n" : " ");
            text = HtmlDecode(Tags.Replace(text, string.Empty)).Replace('\u00A0', ' ');
            if (stripType == EStripType.Complete)
            {
                return WhiteSpace.Replace(text, " ").Trim();
            }
            return keepLines ? BlankLines.Replace(text.Replace("\r", string.Empty), "\n").Trim() : text;
        }

        /// <summary>
        /// Plain text of an HTML text, e.g. for a tile: markup removed, entities decoded, line
        /// breaks kept as new lines.
        /// </summary>
        public static string HtmlToPlainText(string html)
        {
            return StripHTML(html, EStripType.Default);
        }

        /// <summary>
        /// A plain text as HTML: special characters encoded, new lines as &lt;br/&gt;.
        /// </summary>
        public static string TextToHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return HttpUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br/>");
        }

        public static string HtmlDecode(string html)
        {
            return html == null ? null : HttpUtility.HtmlDecode(html);
        }
    }
}
