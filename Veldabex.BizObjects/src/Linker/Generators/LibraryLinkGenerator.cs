/*
 * Builds a javascript link that opens a library file in a new browser window, or returns an empty
 * string when no library record is found for the id.
 */
using System;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using System.Web;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for library objects.
    /// </summary>
    public class LibraryLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _libraryId;
        private readonly Mandator _mandator;
        private readonly int _userId;
        private readonly Uri _requestUri;

        public LibraryLinkGenerator(LinkSpecification linkSpec, Mandator mandator, int userId, Uri requestUri) 
            : base(linkSpec)
        {
            _mandator = mandator;
            _userId = userId;
            _requestUri = requestUri;
            _libraryId = linkSpec.LinkedObjectId.GetGuid();
        }

        public override string GenerateLink()
        {
            string link = string.Empty;
            var user = AppUser.Get(_userId, false);
            var documentPath = BOLibrary.GetMaterialFolderAsUrl(BOLibrary.LibraryType.Library, user, _requestUri.Host);
            var resourceString = user.ResourceString("LearnerDesktop.Navigation.DocumentsAndMedia.Popup.Title");

            // A null result leaves link empty, so callers get an empty string instead of an
            // exception for an unknown id.
            var libraryData = BOLibrary.SelectSingle(_libraryId, user, null);

            if (libraryData != null)
            {
                var locationInfo = new BOLibrary.LocationInfo(libraryData["href"].ToString());
                var directoryPathAsString = string.Empty;

                // Each directory is followed by a slash, so directories a and b with file x.pdf
                // give documentPath followed by a/b/x.pdf before escaping.
                foreach (var dir in locationInfo.Directory)
                {
                    directoryPathAsString += $"{dir}/";
                }

                string uri = Uri.EscapeDataString($"{documentPath}{directoryPathAsString}{locationInfo.File}");
                
                // The trailing void(0) keeps the javascript: URL from evaluating to the window
                // object, which would otherwise replace the current page.
                link = $"javascript:window.open('{uri}','{HttpUtility.HtmlEncode(resourceString)}','" +
                       "status=0," +
                       "toolbar=1," +
                       "menubar=1," +
                       "location=0," +
                       "resizable=1," +
                       "scrollbars=1');void(0);";
            }

            return link;
        }
    }
}
