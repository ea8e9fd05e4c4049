/*
 * Builds a link to an arbitrary room and subroom of a base page, by default Desktop.aspx, without
 * using a link specification. Callers set Room, SubRoom and the inherited Parameters before
 * calling GenerateLink. GenerateLink adds the room values, the extra parameters and parameters
 * taken from the request URI, then resolves the link through InfoLinkHelper with the mandator id.
 */
using System.Collections.Generic;
using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class CustomRoomLinkGenerator : BaseLinkGenerator
    {
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly string _basePage;

        private string _room;
        private string _subRoom;

        private readonly Guid _mandatorId;

        /// <summary>
        /// The request URI and a non-empty application path are required. An empty string for
        /// applicationPath also throws ArgumentNullException.
        /// </summary>
        public CustomRoomLinkGenerator(Uri requestUri, Guid mandatorId, string applicationPath, string basePage = "Desktop.aspx" )
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            if (string.IsNullOrEmpty(applicationPath))
            {
                throw new ArgumentNullException(nameof(applicationPath));
            }

            _requestUri = requestUri;
            _applicationPath = applicationPath;
            _basePage = basePage;
            _mandatorId = mandatorId;
        }

        public string Room
        {
            get { return _room; }
            set { _room = value; }
        }

        public string SubRoom
        {
            get { return _subRoom; }
            set { _subRoom = value; }
        }

        public override string GenerateLink()
        {
            var url = $"~/{_basePage}";
            // Collects the keys handed to copyQueryParams: Room and SubRoom when they are unset
            // here, and Menu, EduOffer, Module and MandatorId when Parameters has no entry for
            // them.
            var nonCopyParams = new List<string>();

            if (!string.IsNullOrEmpty(Room))
            {
                url = url.AddQueryParam(UrlParams.Room, Room);
            }
            else
            {
                nonCopyParams.Add(UrlParams.Room);
            }

            if(!string.IsNullOrEmpty(SubRoom))
            {
                url = url.AddQueryParam(UrlParams.SubRoom, SubRoom);
            }
            else
            {
                nonCopyParams.Add(UrlParams.SubRoom);
            }

            if (!Parameters.ContainsKey(UrlParams.Menu))
            {
                nonCopyParams.Add(UrlParams.Menu);
            }

            if (!Parameters.ContainsKey(UrlParams.EduOffer))
            {
                nonCopyParams.Add(UrlParams.EduOffer);
            }

            if (!Parameters.ContainsKey(UrlParams.Module))
            {
                nonCopyParams.Add(UrlParams.Module);
            }

            if (!Parameters.ContainsKey(UrlParams.MandatorId))
            {
                nonCopyParams.Add(UrlParams.MandatorId);
            }

            // Example: Room "Courses", no SubRoom, and Parameters holding only Menu gives
            // ~/Desktop.aspx with Room=Courses, and the key list SubRoom, EduOffer, Module,
            // MandatorId.
            AddParameters(ref url);
            copyQueryParams(_requestUri, nonCopyParams.ToArray(), ref url);

            return InfoLinkHelper.GetLink(url, _requestUri, _applicationPath, _mandatorId);
        }
    }
}
