/*
 * Follows the same OWIN challenge and sign-out flow as the Azure variant, but the default page is
 * the configured Wtrealm value instead of RedirectUri. LogIn challenges the authentication type
 * named by the mandator together with the cookie type and returns to the realm with the mandator
 * id appended. Logout goes to the mandator's own link when one is set, and otherwise back through
 * UnauthenticatedRedirect.
 */
using System.Security.Principal;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authenticator
{
	public class FederatedVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
	{
        public FederatedVeldabexAuthenticator(Mandator mandator) : base(mandator) { }

        public string GetDefaultPageUrl()
		{
			return new VeldabexSettings(Mandator.GetSetting)
				.Authentications.Wtrealm;
		}

        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            var url = WELRODOR.Utils.LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id, true);
            HttpContext.Current.Response.Redirect(url, endResponse);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

		public string GetInvalidBrowserEdgeUrl()
		{
			return Linker.InfoLinkHelper
				.MapPathToRootAbsolute(GetDefaultPageUrl(),
				HttpContext.Current.Request.Url, HttpRuntime.AppDomainAppVirtualPath, Mandator.Id);
		}

		public void PostLogoutRedirect()
		{
			// An empty or missing logout link falls back to the realm page with the mandator id.
			if (string.IsNullOrEmpty(Mandator.LogoutRedirectLink))
			{
				UnauthenticatedRedirect();
			}
			else
			{
				HttpContext.Current.Response.Redirect(Mandator.LogoutRedirectLink, false);
				HttpContext.Current.ApplicationInstance.CompleteRequest();
			}
		}

		public void LogIn()
		{
            var url = WELRODOR.Utils.LinkBuilder.AddQueryParam(GetDefaultPageUrl(), UrlParams.MandatorId, Mandator.Id, true);
            // The challenge names Mandator.Name as the authentication type; the properties'
            // RedirectUri is where the user lands once signed in.
            HttpContext.Current.GetOwinContext().Authentication.Challenge(
				new AuthenticationProperties { RedirectUri = url },
				Mandator.Name, "Cookies");
		}

		public void LogOut()
		{
            HttpContext.Current.GetOwinContext()
				.Authentication.SignOut(Mandator.Name, "Cookies");
			PostLogoutRedirect();
		}

		public void SetAuthCookie(string userName)
		{
			OwinSetAuthCookie(userName);
		}
    }

   
}
