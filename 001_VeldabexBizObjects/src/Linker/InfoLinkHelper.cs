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
    }
}
