using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for training title objects
    /// </summary>
    public class TrainingTitleLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _trainingTitleId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;

        /// <summary>
        /// Initializes a new instance of the TrainingTitleLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        public TrainingTitleLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath)
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _trainingTitleId = linkSpec.LinkedObjectId.GetGuid();
            if (_trainingTitleId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a non empty GUID");
            }
            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
        }

        public override string GenerateLink()
        {
            // The first supported type in list order decides the link, so ordering in LinkTypes
            // sets priority between info and execute links.
            foreach (var linkType in _linkTypes)
            {
                if (linkType is ItemLinkType.Info or ItemLinkType.Direct)
                {
                    var url = BaseUrl;
                    // Module and EduOffer ids from the current request are carried over only for
                    // info links, keeping the learner's context.
                    copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);
                    return InfoLinkHelper.GetLink(_mandator, url, _requestUri, _applicationPath);
                }

                if (linkType is ItemLinkType.Execute or ItemLinkType.ExecuteNew)
                {
                    // Execute types return the raw app-relative URL without passing through
                    // InfoLinkHelper.
                    return BaseUrl;
                }
            }
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }

        private string BaseUrl
        {
            get
            {
                var room = GetRoom();
                var menuItemId = _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id;

                // The item type Product tells the Desktop page how to interpret the item id.
                string url = LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, room, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, "TrainingTitleInfo", true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.Item, _trainingTitleId, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.ItemType, (int)ItemType.Product, true);
                url = addMenuParam(url, menuItemId);

                return url;
            }
        }
    }
}
