using System;
using System.Globalization;
using System.Linq;
using System.Web;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Builds link addresses: query parameters (also as "~/Desktop.aspx".AddQueryParam(...)),
    /// fragments, joined paths and window.open calls.
    /// </summary>
    public static class LinkBuilder
    {
        /// <summary>
        /// Sets the query parameter <paramref name="name"/> of <paramref name="url"/>, replacing an
        /// earlier value of the same name and keeping a fragment at the end; the value is
        /// URL-encoded when <paramref name="urlEncode"/> is set.
        /// </summary>
        public static string AddQueryParam(this string url, string name, object value, bool urlEncode = false)
        {
            url = url ?? string.Empty;
            var fragment = string.Empty;
            var hash = url.IndexOf('#');
            if (hash >= 0)
            {
                fragment = url.Substring(hash);
                url = url.Substring(0, hash);
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            var pair = name + "=" + (urlEncode ? HttpUtility.UrlEncode(text) : text);

            var question = url.IndexOf('?');
            if (question < 0)
            {
                return url + "?" + pair + fragment;
            }
            var parameters = url.Substring(question + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !string.Equals(p.Split('=')[0], name, StringComparison.OrdinalIgnoreCase))
                .Concat(new[] { pair });
            return url.Substring(0, question) + "?" + string.Join("&", parameters) + fragment;
        }

        /// <summary>
        /// Sets the fragment ("#...") of <paramref name="url"/>.
        /// </summary>
        public static string AddFragment(string url, string fragment, bool urlEncode = false)
        {
            url = url ?? string.Empty;
            var hash = url.IndexOf('#');
            if (hash >= 0)
            {
                url = url.Substring(0, hash);
            }
            return url + "#" + (urlEncode ? HttpUtility.UrlEncode(fragment ?? string.Empty) : fragment);
        }

        /// <summary>
        /// Joins two path parts with exactly one '/' between them.
        /// </summary>
        public static string JoinPath(string first, string second)
        {
            if (string.IsNullOrEmpty(first))
            {
                return second ?? string.Empty;
            }
            if (string.IsNullOrEmpty(second))
            {
                return first;
            }
            return first.TrimEnd('/') + "/" + second.TrimStart('/');
        }

        /// <summary>
        /// The JavaScript call that opens <paramref name="url"/> in the window named
        /// <paramref name="windowName"/> with the window features in <paramref name="options"/>.
        /// </summary>
        public static string BuildJsWindowOpenLink(string url, string windowName, string options)
        {
            return string.Format("window.open('{0}','{1}','{2}')",
                HttpUtility.JavaScriptStringEncode(url ?? string.Empty),
                HttpUtility.JavaScriptStringEncode(windowName ?? string.Empty),
                HttpUtility.JavaScriptStringEncode(options ?? string.Empty));
        }
    }
}
