using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for news objects.
    /// </summary>
    public class NewsLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _newsId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly int _userId;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;

        /// <summary>
        /// Initializes a new instance of the NewsLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="userId">Holds the current user id.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        public NewsLinkGenerator(LinkSpecification linkSpec, Mandator mandator, int userId, Uri requestUri, string applicationPath) 
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _newsId = linkSpec.LinkedObjectId.GetGuid();
            if (_newsId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a GUID");
            }
            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _userId = userId;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
        }

        /// <summary>
        /// News always yields an info link; the requested link types are stored but not consulted
        /// here.
        /// </summary>
        public override string GenerateLink()
        {
            return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
        }

        /// <summary>
        /// Builds an app-relative Desktop URL (for example
        /// ~/Desktop.aspx?room=News&amp;subroom=NewsDetails&amp;message_id=...) that InfoLinkHelper
        /// turns into the final link.
        /// </summary>
        private string BaseUrl
        {
            get
            {
                var url = LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, "News", true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, "NewsDetails", true);
                url = LinkBuilder.AddQueryParam(url, "message_id", _newsId, true);
                // A missing News menu entry passes a null id to addMenuParam instead of failing.
                url = addMenuParam(url, _mandator.MenuManager.GetMenuEntryByRoomCodeKey("News")?.Id);
                
                return url;
            }
        }
    }
}
