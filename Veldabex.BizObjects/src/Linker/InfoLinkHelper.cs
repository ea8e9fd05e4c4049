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
        /// The absolute link of a desktop page: the page's URL carrying the mandator, so that the
        /// link also opens for a user who has to sign in first.
        /// </summary>
        public static string GetLink(string url, Uri requestUrl, string applicationPath, Guid mandatorId)
        {
            return MapPathToRootAbsolute(url.AddQueryParam(UrlParams.MandatorId, mandatorId, true), requestUrl, applicationPath, mandatorId);
        }

        public static string GetLink(Mandator mandator, string url, Uri requestUrl, string applicationPath)
        {
            return GetLink(url, requestUrl, applicationPath, mandator.Id);
        }
    }
}
