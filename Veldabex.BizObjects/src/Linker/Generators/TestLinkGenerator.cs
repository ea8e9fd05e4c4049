/*
 * Builds links for a test item: Info and Direct links go to its info page, and Execute or
 * ExecuteNew produce a javascript call that opens the test player in a window named TestPlayer.
 * The constructor settles the eduOffer and module ids once, taking them from the request query
 * first and from optionalParams only as a fallback. Keys used as a fallback are removed from the
 * dictionary. GenerateLink picks the player page from the test's stored player id and appends the
 * remaining optional parameters to the player URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using Veldabex.DataAccess;
using System.Web;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for test objects.
    /// </summary>
    public partial class TestLinkGenerator : BaseLinkGenerator
    {
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly Guid _testId;
        private IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly string _eduOffer_id;
        private readonly string _module_id;
        /// <summary>
        /// This is the same dictionary instance the caller passed, so the Remove calls below change
        /// the caller's dictionary as well.
        /// </summary>
        private readonly Dictionary<string, string> _optionalParams;
        private readonly bool _isEduCatalogRoom;
        private readonly ItemType _itemType;

        /// <summary>
        /// Initializes a new instance of the TestLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        /// <param name="itemType">item type is used to determine the page to open </param>
        /// <param name="optionalParams">Optional query parameters. Null by default.</param>
        public TestLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath, ItemType itemType, Dictionary<string, string> optionalParams = null) 
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _testId = linkSpec.LinkedObjectId.GetGuid();
            if (_testId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a GUID");
            }
            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _optionalParams = optionalParams;
            _isEduCatalogRoom = linkSpec.IsEduCatalogRoom;
            _itemType = itemType;

            NameValueCollection query = HttpUtility.ParseQueryString(_requestUri.Query);

            // A value that is present but empty, as in ?eduOffer_id=, is stored as an empty string
            // and can still be replaced from optionalParams below.
            if (query["eduOffer_id"] is not null)
            {
                _eduOffer_id = query["eduOffer_id"];
            }

            if (query["module_id"] is not null)
            {
                _module_id = query["module_id"];
            }

            if (optionalParams != null)
            {
                // The request value wins: optionalParams supplies the id only when the query gave
                // none or an empty one, and only then is the key removed.
                if (optionalParams.ContainsKey("eduOffer_id") && string.IsNullOrEmpty(_eduOffer_id))
                {
                    _eduOffer_id = optionalParams["eduOffer_id"];
                    _optionalParams.Remove("eduOffer_id");
                }
                
                if (optionalParams.ContainsKey("module_id") && string.IsNullOrEmpty(_module_id))
                {
                    _module_id = optionalParams["module_id"];
                    _optionalParams.Remove("module_id");
                }
            }
        }

        public override string GenerateLink()
        {
            foreach (var linkType in _linkTypes)
            {
                if (linkType == ItemLinkType.Info)
                {
                    return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
                }

                if (linkType == ItemLinkType.Direct)
                {
                    // Unlike Info, this uses the GetLink overload taking a mandator id and adds
                    // MandatorId to the URL itself, after AutoStart=1.
                    return InfoLinkHelper.GetLink(LinkBuilder.AddQueryParam(LinkBuilder.AddQueryParam(BaseUrl, UrlParams.AutoStart, "1", true), UrlParams.MandatorId, _mandator.Id, true), _requestUri, _applicationPath, _mandator.Id);
                }
                
                if (linkType is ItemLinkType.Execute or ItemLinkType.ExecuteNew)
                {
                    // Plan1 is the player assumed before the test record is read.
                    var playerId = (int)TasPlayer.Plan1;

                    if (_testId != Guid.Empty)
                    {
                        var test = BOTests.Select(_testId, _mandator.DefaultLanguageId);
                        // 0 is the default passed in for a missing player_id column value.
                        playerId = DbUtil.GetColumnValue(test, "player_id", 0);
                    }

                    var playerPage = "~/TasWebPlayers/TasWebPlayer.aspx";

                    // Only Plan1a and Plan2 use the React player; every other id, including 0,
                    // stays on TasWebPlayer.aspx.
                    if (playerId == (int)TasPlayer.Plan1a || playerId == (int)TasPlayer.Plan2)
                    {
                        playerPage = "~/TasWebPlayers/ReactTasWebPlayer.aspx";
                    }

                    var link = LinkBuilder.AddQueryParam(InfoLinkHelper.MapPathToRootAbsolute(playerPage, _requestUri, _applicationPath, _mandator.Id), "test_id", _testId, true);
                    // Parameters follow in this order: test_id, AutoStart=0, the remaining
                    // optional parameters in dictionary order, eduOffer_id and module_id when
                    // non-empty, and MandatorId last.
                    link = LinkBuilder.AddQueryParam(link, UrlParams.AutoStart, "0", true);

                    if (_optionalParams != null)
                    {
                        foreach (var pair in _optionalParams)
                        {
                            link = LinkBuilder.AddQueryParam(link, pair.Key, pair.Value, true);
                        }
                    }

                    if (!string.IsNullOrEmpty(_eduOffer_id))
                    {
                        link = LinkBuilder.AddQueryParam(link, "eduOffer_id", _eduOffer_id, true);
                    }

                    if (!string.IsNullOrEmpty(_module_id))
                    {
                        link = LinkBuilder.AddQueryParam(link, "module_id", _module_id, true);
                    }

                    link = LinkBuilder.AddQueryParam(link, UrlParams.MandatorId, _mandator.Id, true);
                    // new Uri(string) needs an absolute URI and throws UriFormatException
                    // otherwise. PathAndQuery then drops the scheme, host and port, so the window
                    // opens a server-relative path.
                    var uri = new Uri(link);

                    return $"javascript:void({LinkBuilder.BuildJsWindowOpenLink(uri.PathAndQuery, "TestPlayer", _mandator.TestStartOptions)});";

                }
            }
            // Also thrown for an empty list.
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }
    }
}
