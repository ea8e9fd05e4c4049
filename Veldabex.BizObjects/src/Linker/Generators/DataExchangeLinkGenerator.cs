/*
 * Builds the desktop link that opens a data exchange area's content list. The constructor requires
 * a link specification and a request URI, and it rejects an empty object GUID. GenerateLink scans
 * the requested link types and returns a single list-mode URL for the area at the first supported
 * type it finds. Which supported type was found does not change the URL.
 */
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using WELRODOR.Utils;
using System;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class DataExchangeLinkGenerator : BaseLinkGenerator
    {
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly Guid _dataExchangeId;
        private readonly System.Collections.Generic.IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;

        public DataExchangeLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath) : base(linkSpec)
        {
            if (linkSpec == null)
            {
                throw new ArgumentNullException(nameof(linkSpec));
            }

            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            _dataExchangeId = linkSpec.LinkedObjectId.GetGuid();
            if (_dataExchangeId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a non empty GUID");
            }

            _linkTypes = linkSpec.LinkTypes;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _mandator = mandator;
        }

        public override string GenerateLink()
        {
            // Info, Direct, Execute and ExecuteNew all lead to the same URL. If the list holds
            // none of them, including when it is empty, NotImplementedException is thrown naming
            // the requested types.
            foreach (ItemLinkType linkType in _linkTypes)
            {
                if (linkType == ItemLinkType.Info || linkType == ItemLinkType.Direct || linkType == ItemLinkType.Execute || linkType == ItemLinkType.ExecuteNew)
                {
                    var url = "~/Desktop.aspx"
                        .AddQueryParam(UrlParams.Room, "DataExchangeContent")
                        .AddQueryParam(UrlParams.Id, _dataExchangeId)
                        .AddQueryParam(UrlParams.Menu, "42")
                        .AddQueryParam(UrlParams.Mode, "List");

                    // Only the Module and EduOffer id parameters of the current request are
                    // carried over. The URL then goes through addMenuParam and InfoLinkHelper with
                    // the mandator id.
                    copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref url);
                    url = addMenuParam(url);

                    return InfoLinkHelper.GetLink(url, _requestUri, _applicationPath, _mandator.Id);
                }
            }
            
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }
    }
}
