/*
 * Builds the desktop link to an appointment's detail page. The constructor validates its inputs,
 * keeps the appointment GUID and reads the optional module_id and expired values from the current
 * request's query string. GenerateLink starts from the appointment details URL and adds the menu
 * entry of the Appointments room when the mandator's menu has one. It then carries over module and
 * expired when they were present and passes the result to InfoLinkHelper.
 */
using System.Collections.Generic;
using System.Linq;
using WELRODOR.Utils;
using Veldabex.Core.Interfaces;
using System;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class AppointmentLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _appointmentId;
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly int _userId;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly Guid? _moduleId;
        private readonly bool? _expired;

        public AppointmentLinkGenerator(LinkSpecification linkSpec, Mandator mandator, int userId, Uri requestUri, string applicationPath) : base (linkSpec)
        {
            if (linkSpec == null)
            {
                throw new ArgumentNullException(nameof(linkSpec));
            }

            if (mandator == null)
            {
                throw new ArgumentNullException(nameof(mandator));
            }

            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            // An empty GUID is rejected here, so no link is ever built with an empty
            // AppointmentGuid.
            _appointmentId = linkSpec.LinkedObjectId.GetGuid();
            if (_appointmentId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpec), "Expected object ID to be a GUID");
            }

            _linkTypes = linkSpec.LinkTypes;
            _mandator = mandator;
            _userId = userId;
            _requestUri = requestUri;
            _applicationPath = applicationPath;

            // get module id and expired status
            var queryStringNV = System.Web.HttpUtility.ParseQueryString(_requestUri.Query);

            // Guid.Parse throws FormatException when module_id is present but is not a GUID, so
            // such a request makes construction fail. Absent keys leave the nullable fields null.
            if (queryStringNV.AllKeys.Contains("module_id"))
                _moduleId = Guid.Parse(queryStringNV["module_id"]);
            if (queryStringNV.AllKeys.Contains("expired"))
                _expired = CommonHelper.GetBool(queryStringNV["expired"]);

        }

        public override string GenerateLink()
        {
            string baseUrl = BaseUrl;
            var menuItem = _mandator.MenuManager.GetMenuEntryByRoomCodeKey("Appointments");
            // If the Appointments room has no menu entry, the Menu parameter is simply left out.
            if(menuItem != null)
            {
                baseUrl = baseUrl.AddQueryParam(UrlParams.Menu, menuItem.Id);
            }

            // For example, a request carrying module_id=G and expired gives a link with Module=G
            // plus expired; a request without them adds neither.
            if (_moduleId.HasValue)
                baseUrl = baseUrl.AddQueryParam(UrlParams.Module, _moduleId.Value.ToString());
            if (_expired.HasValue)
                baseUrl = baseUrl.AddQueryParam("expired", _expired.Value);

            return InfoLinkHelper.GetLink(_mandator, baseUrl, _requestUri, _applicationPath);
        }

        private string BaseUrl
        {
            get
            {
                var url = "~/Desktop.aspx"
                    .AddQueryParam(UrlParams.Room, "Appointments")
                    .AddQueryParam(UrlParams.SubRoom, "AppointmentDetails")
                    .AddQueryParam("AppointmentGuid", _appointmentId);

                return addMenuParam(url);
            }
        }
    }
}
