using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker
{
    public static class InfoLinkHelper
    {
        /// <summary>
        /// The absolute URL of an application-relative path ("~/page.aspx"): the request's scheme and
        /// host, the application's virtual path, then the path.
        /// </summary>
        public static string MapPathToRootAbsolute(string path, Uri requestUrl, string applicationPath, Guid mandatorId)
        {
            var relative = path.StartsWith("~") ? path.Substring(1) : path;
            if (Uri.IsWellFormedUriString(relative, UriKind.Absolute))
            {
                return relative;
            }
            return LinkBuilder.JoinPath(requestUrl.GetLeftPart(UriPartial.Authority), LinkBuilder.JoinPath(applicationPath, relative));
        }

        /// <summary>
        /// The absolute link of an application-relative page of the mandator, as it is handed out
        /// (in mails, tiles): the page under the request's host, with the mandator's id.
        /// </summary>
        public static string GetLink(Mandator mandator, string url, Uri requestUrl, string applicationPath)
        {
            return LinkBuilder.AddQueryParam(MapPathToRootAbsolute(url, requestUrl, applicationPath, mandator.Id), UrlParams.MandatorId, mandator.Id, true);
        }
    }
}
