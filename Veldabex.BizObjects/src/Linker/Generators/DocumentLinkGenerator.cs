/*
 * Builds the URL or javascript: link for a document item from a link specification, choosing the
 * form by the first supported entry in the requested link types. Info and Direct links start from
 * the desktop DocumentInfo page built by BaseUrl and are finished by InfoLinkHelper.GetLink, with
 * Direct adding an auto-start flag first. Execute and ExecuteNew instead produce a javascript call
 * to OpenDocument that points at the document viewer page. That call carries the user's
 * read-confirmation data, item status and a flag telling whether a voluntary override is ready.
 * The constructor captures all inputs once, so each GenerateLink call reads the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for document objects.
    /// </summary>
    public class DocumentLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _documentId;
        /// <summary>
        /// Requested link forms in priority order; GenerateLink honours the first one it supports
        /// and ignores the rest.
        /// </summary>
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly int _userId;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        /// <summary>
        /// Maps a resource key to display text; used only for the popup title passed to
        /// OpenDocument.
        /// </summary>
        private readonly Func<string, string> _resourceResolver;

        /// <summary>
        /// Initializes a new instance of the DocumentLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="userId">Holds the current user id.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        /// <param name="resourceResolver">Function to resolve resource string identifiers.</param>
        public DocumentLinkGenerator(LinkSpecification linkSpec, Mandator mandator, int userId, Uri requestUri, string applicationPath, Func<string, string> resourceResolver) 
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));
            if (resourceResolver == null) throw new ArgumentNullException(nameof(resourceResolver));

            // An id that yields Guid.Empty is rejected here, so every generated URL carries a real
            // document GUID.
            _documentId = linkSpec.LinkedObjectId.GetGuid();
            if (_documentId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a GUID");
            }
            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _userId = userId;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _resourceResolver = resourceResolver;
        }

        public override string GenerateLink()
        {
            // Entries are tried in list order and the first supported one returns, so [ExecuteNew,
            // Info] yields the viewer call while [Info, ExecuteNew] yields the info page. An empty
            // list, or one holding only other types, falls through to the exception at the end.
            foreach (var linkType in _linkTypes)
            {
                if (linkType is ItemLinkType.Info)
                {
                    return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
                }

                if (linkType is ItemLinkType.Direct)
                {
                    // Same target as Info, with AutoStart=1 appended to the relative desktop URL
                    // before it is resolved.
                    return InfoLinkHelper.GetLink(_mandator,LinkBuilder.AddQueryParam(BaseUrl, UrlParams.AutoStart, "1", true), _requestUri, _applicationPath);
                }

                if (linkType is ItemLinkType.Execute)
                {
                    // Both lookups are made for the current user, so the link for the same
                    // document can differ between users.
                    bool freeOverride = BOExpiredItems.IsReadyForVoluntaryOverride(_userId, _documentId);
                    var docReadConfirmations = BODocuments.GetDocumentStatusAndReadConfirmationData(_userId, _documentId);
                    var url = LinkBuilder.AddQueryParam(InfoLinkHelper.MapPathToRootAbsolute("~/DocumentViewer.aspx", _requestUri, _applicationPath, _mandator.Id), "document_id", _documentId, true);
                    url = LinkBuilder.AddQueryParam(url, "readConfirmation", docReadConfirmations.ReadConfirmation, true);
                    url = LinkBuilder.AddQueryParam(url, "itemStatus", docReadConfirmations.ItemStatus, true);

                    // The URL and title are placed inside single-quoted JavaScript strings, so
                    // the URL must not contain an unescaped quote and the title is encoded.
                    return $"javascript:void(OpenDocument('{_documentId}', '{url}', '{System.Web.HttpUtility.JavaScriptStringEncode(_resourceResolver("LearnerDesktop.Navigation.DocumentsAndMedia.Popup.Title"))}', {freeOverride.ToString().ToLowerInvariant()}))";
                }

                if (linkType is ItemLinkType.ExecuteNew)
                {
                    bool freeOverride = BOExpiredItems.IsReadyForVoluntaryOverride(_userId, _documentId);
                    var docReadConfirmations = BODocuments.GetDocumentStatusAndReadConfirmationData(_userId, _documentId);
                    var url = LinkBuilder.AddQueryParam(InfoLinkHelper.MapPathToRootAbsolute("~/DocumentViewer.aspx", _requestUri, _applicationPath, _mandator.Id), "document_id", _documentId, true);
                    url = LinkBuilder.AddQueryParam(url, "readConfirmation", docReadConfirmations.ReadConfirmation, true);
                    url = LinkBuilder.AddQueryParam(url, "itemStatus", docReadConfirmations.ItemStatus, true);
                    // This is the only difference from Execute: newReactPage=true is appended
                    // last, after itemStatus.
                    url = LinkBuilder.AddQueryParam(url, "newReactPage", "true", true);

                    // bool.ToString yields True or False, which are not JavaScript literals, so it
                    // is lowercased to true or false. The GUID prints in its hyphenated
                    // 36-character form, which needs no escaping inside the quotes.
                    return $"javascript:void(OpenDocument('{_documentId}', '{url}', '{System.Web.HttpUtility.JavaScriptStringEncode(_resourceResolver("LearnerDesktop.Navigation.DocumentsAndMedia.Popup.Title"))}', {freeOverride.ToString().ToLowerInvariant()}))";
                }
            }

            // Also reached for an empty list, in which case the message shows an empty pair of
            // quotes.
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }

        private string BaseUrl
        {
            get
            {
                var room = GetRoom();
                // Parameters are appended in this order: room, sub-room, item id, item type,
                // showLink, then any Module and EduOffer values copied from the current request,
                // and finally the menu entry for the room. A room with no menu entry passes a null
                // id to addMenuParam.
                string url = LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, room, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, "DocumentInfo", true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.Item, _documentId, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.ItemType, (int)ItemType.Document, true);
                url = LinkBuilder.AddQueryParam(url, "showLink", "1", true);
                copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);
                url = addMenuParam(url, _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id);
                return url;
            }
        }
    }
}
