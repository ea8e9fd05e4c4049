/*
 * Builds the desktop link to a single announcement. The constructor looks up the message type once
 * and fixes the subroom: messages of type TargetGroup open under AnnouncementsTargeted, and all
 * others open under AnnouncementsCommon. GenerateLink then passes the base URL to InfoLinkHelper
 * together with the mandator, the request URI and the application path.
 */
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using Veldabex.Core.Interfaces;
using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class AnnouncementLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _entryId;
        private readonly Mandator _mandator;
        private readonly int _userId;
        private readonly Uri _requestUri;
        private readonly string _subRoom;
        private readonly string _applicationPath;

        public AnnouncementLinkGenerator(LinkSpecification linkSpec, Mandator mandator, int userId, Uri requestUri, string applicationPath) : base(linkSpec)
        {
            _mandator = mandator;
            _userId = userId;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _entryId = linkSpec.LinkedObjectId.GetGuid();
            // This lookup runs at construction, so the subroom reflects the message type at that
            // moment, even if GenerateLink is called later.
            if (BOMessages.GetMessageType(_entryId) == BODependencies.DependencyTypeId.TargetGroup)
            {
                _subRoom = "AnnouncementsTargeted";
            }
            else
            {
                _subRoom = "AnnouncementsCommon";
            }
        }

        public override string GenerateLink()
        {
            return InfoLinkHelper.GetLink(_mandator, BaseUrl, _requestUri, _applicationPath);
        }

        private string BaseUrl
        {
            get
            {
                // The URL is rebuilt on each read. For an entry id X it yields ~/Desktop.aspx with
                // Room=Announcements, the chosen SubRoom and entryId=X, and then goes through
                // addMenuParam.
                var baseUrl =
                    "~/Desktop.aspx"
                        .AddQueryParam(UrlParams.Room, "Announcements")
                        .AddQueryParam(UrlParams.SubRoom, _subRoom)
                        .AddQueryParam("entryId", _entryId);
                
                return addMenuParam(baseUrl);
            }
        }
    }
}
