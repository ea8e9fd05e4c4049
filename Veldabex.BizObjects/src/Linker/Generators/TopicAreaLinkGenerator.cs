using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using System.Web;
using Veldabex.BizObjects.LearnerDesktop.Navigation;

namespace Veldabex.BizObjects.Linker.Generators
{
    /// <summary>
    /// This class implements the link generation for topic areas.
    /// </summary>
    public class TopicAreaLinkGenerator : BaseLinkGenerator
    {
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Guid _topicAreaId;
        private readonly bool _isCurriculumRoom;

        /// <summary>
        /// Initializes a new instance of the TopicAreaLinkGenerator class.
        /// </summary>
        /// <param name="linkSpec">Contains the spec fo the link to generate. Must not be null.</param>
        /// <param name="mandator">The mandator object. Must not be null.</param>
        /// <param name="requestUri">The request URL. Must not be null.</param>
        /// <param name="applicationPath">The application path. Can be empty when the application is running at the web root. Otherwise it must start with a slash (/).</param>
        public TopicAreaLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Uri requestUri, string applicationPath) 
            : base(linkSpec)
        {
            if (linkSpec == null) throw new ArgumentNullException(nameof(linkSpec));
            if (mandator == null) throw new ArgumentNullException(nameof(mandator));
            if (requestUri == null) throw new ArgumentNullException(nameof(requestUri));

            _topicAreaId = linkSpec.LinkedObjectId.GetGuid();
            if (_topicAreaId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a non empty GUID");
            }
            _mandator = mandator;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _linkTypes = linkSpec.LinkTypes;
            // Only a LinkRoomDetails specification can mark the curriculum room; any other
            // specification type counts as not curriculum.
            _isCurriculumRoom = linkSpec is LinkRoomDetails details && details.IsCurriculum;
        }

        /// <summary>
        /// Only Direct is handled; the first Direct entry in the list wins, and a list without it
        /// throws.
        /// </summary>
        public override string GenerateLink()
        {
            foreach (var linkType in _linkTypes)
            {
                if (linkType == ItemLinkType.Direct)
                {
                    string room = GetRoom();
                    var link = LinkBuilder.AddQueryParam("~/default.aspx", UrlParams.Room, room, true);
                    link = LinkBuilder.AddQueryParam(link, UrlParams.SubRoom, "TopicAreaInfo", true);
                    link = LinkBuilder.AddQueryParam(link, UrlParams.TopicArea, _topicAreaId, true);
                    link = addMenuParam(link, _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id);
                    return InfoLinkHelper.GetLink(_mandator, link, _requestUri, _applicationPath);
                }
            }
            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }

        /// <summary>
        /// Uses the curriculum room when requested or when the mandator has no EduOffers menu
        /// entry, otherwise the EduOffers room.
        /// </summary>
        private string GetRoom()
        {
            var eduOffersMenuEntry = _mandator.MenuManager.GetMenuEntryByRoomCodeKey("EduOffers");
            var offerIsEnabled = eduOffersMenuEntry != null;

            if (_isCurriculumRoom || !offerIsEnabled)
            {
                return "Curriculum";
            }

            return "EduOffers";
        }

    }
}
