/*
 * Builds the URL for a forum. Info, Direct, Execute and ExecuteNew all yield the same link, so
 * only whether a requested type is one of these four matters. The link always targets the Forums
 * room and Forum sub-room with a fixed menu value of "41". Module and edu offer ids are then
 * carried over from the current request before the URL is resolved with the mandator's id.
 */
using System;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.BizObjects.LearnerDesktop.Navigation;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class ForumLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _forumId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly Mandator _mandator;

       
        /// <summary>
        /// Rejects a null linkSpec or requestUri, and rejects a linked object id that does not
        /// parse to a non-empty GUID.
        /// </summary>
        public ForumLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath)
            :base(linkSpec)
        {
              if (linkSpec == null)
            {
                throw new ArgumentNullException("linkSpec");
            }
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }

            _forumId = CommonHelper.GetGuid(linkSpec.LinkedObjectId);

            if (_forumId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException("linkSpec", "Expected object ID to be a non empty GUID");
            }
        
            _linkTypes = linkSpec.LinkTypes;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _mandator = mandator;
         }

        public override string GenerateLink()
        {
            foreach (var linkType in _linkTypes)
            {
                if (linkType == ItemLinkType.Info || linkType == ItemLinkType.Direct || linkType == ItemLinkType.Execute || linkType == ItemLinkType.ExecuteNew)
                {
                    // Parameters are added innermost first: Room=Forums, SubRoom=Forum, the forum
                    // id, Menu=41, NoBack=true and forward=1.
                    var internalUrl = LinkBuilder.AddQueryParam(
                        LinkBuilder.AddQueryParam(
                            LinkBuilder.AddQueryParam(
                                LinkBuilder.AddQueryParam(
                                    LinkBuilder.AddQueryParam(
                                        LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, "Forums", true),
                                        UrlParams.SubRoom, "Forum", true),
                                    UrlParams.Id, _forumId, true),
                                UrlParams.Menu, "41", true),
                            UrlParams.NoBack, true, true), "forward", 1, true);

                    // Module and EduOffer are passed to the base helper together with the current
                    // request URI; internalUrl is passed by ref, so the helper's result replaces
                    // it in place.
                    copyQueryIdParams(_requestUri, new[] { UrlParams.Module, UrlParams.EduOffer }, ref internalUrl);

                    // Unlike the other generators here, no menu-entry id is passed, since the menu
                    // value was already fixed above.
                    internalUrl = addMenuParam(internalUrl);
                    
                    return InfoLinkHelper.GetLink(internalUrl, _requestUri, _applicationPath, _mandator.Id);
                }

            }
            // Reached when the list is empty or holds none of the four types.
            throw new NotImplementedException("None of the requested ItemLinkTypes '" + string.Join(", ", _linkTypes) + "' are supported.");

        }       
    }
}
