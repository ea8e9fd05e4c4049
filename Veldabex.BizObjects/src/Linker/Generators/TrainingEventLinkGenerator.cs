using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for training event objects
    /// </summary>
    public class TrainingEventLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _trainingEventId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;

        /// <summary>
        /// Initializes a new instance of the TrainingEventLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        public TrainingEventLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath)
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _trainingEventId = linkSpec.LinkedObjectId.GetGuid();
            if (_trainingEventId == Guid.Empty)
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
            foreach (var linkType in _linkTypes)
            {
                if (linkType is ItemLinkType.Info or ItemLinkType.Direct)
                {
                    // Unlike the execute branch, info links go through InfoLinkHelper for the
                    // final form.
                    return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
                }

                if (linkType is ItemLinkType.Execute or ItemLinkType.ExecuteNew)
                {
                    return BaseUrl;
                }
            }
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }

        /// <summary>
        /// The path is made root-absolute up front, so the execute branch returns a usable URL
        /// without further mapping.
        /// </summary>
        public string BaseUrl
        {
            get
            {
                var room = GetRoom();
                string url = LinkBuilder.AddQueryParam(InfoLinkHelper.MapPathToRootAbsolute("~/Desktop.aspx", _requestUri, _applicationPath, _mandator.Id), UrlParams.Room, room, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, "TrainingInfo", true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.Item, _trainingEventId, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.ItemType, (int)ItemType.TrainingEvent, true);
                // Module and EduOffer ids from the current request are copied before the menu
                // parameter is added.
                copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);
                url = addMenuParam(url, _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id);

                return url;
            }
        }
    }
}
