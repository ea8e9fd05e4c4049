using System.Security;
using System.Text;

namespace Veldabex.BizObjects.VirtualClassRoom
{
    internal static class VirtualClassRoomHelper
    {
        /// <summary>
        /// The user name on the service: the service's names are shared by all mandators, so a
        /// login is prefixed with its mandator's name ("acme_ada").
        /// </summary>
        public static string ConvertLoginName(string loginName, Mandator mandator, string mandatorName)
        {
            return string.IsNullOrEmpty(mandatorName) ? loginName : mandatorName + "_" + loginName;
        }

        /// <summary>
        /// Fills the user placeholders of a request template with the user's escaped values; a value
        /// that is not set empties its placeholder.
        /// </summary>
        public static void AddUserElements(StringBuilder xmlRequest, IVirtualClassRoomUser user, Mandator mandator, string mandatorName)
        {
            xmlRequest.Replace("$username$", Escape(ConvertLoginName(user.UserName, mandator, mandatorName)));
            xmlRequest.Replace("$firstname$", Escape(user.FirstName));
            xmlRequest.Replace("$surname$", Escape(user.Surname));
            xmlRequest.Replace("$email$", Escape(user.Email));
            xmlRequest.Replace("$title$", Escape(user.Title));
            xmlRequest.Replace("$company$", Escape(user.Company));
            xmlRequest.Replace("$locale$", Escape(user.Locale));
            xmlRequest.Replace("$timezone$", Escape(user.TimeZone));
            xmlRequest.Replace("$phone$", Escape(user.Phone));
            xmlRequest.Replace("$fax$", Escape(user.Fax));
            xmlRequest.Replace("$mobile$", Escape(user.Mobile));
            xmlRequest.Replace("$country$", Escape(user.Country));
            xmlRequest.Replace("$zip$", Escape(user.Zip));
            xmlRequest.Replace("$city$", Escape(user.City));
            xmlRequest.Replace("$street$", Escape(user.Street));
        }

        private static string Escape(string value)
        {
            return value == null ? string.Empty : SecurityElement.Escape(value);
        }
    }
}
