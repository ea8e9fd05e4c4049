/*
 * Uses ASP.NET Forms authentication. The login page is reached through URLs built relative to the
 * current request's directory with the mandator id, and a ReturnUrl carries the page the user
 * wanted. Signing in writes a session-only forms ticket, and logout drops the ticket, the session
 * and the request's cookies before redirecting.
 */
using System.Web;
using System.Web.Security;
using WELRODOR.Utils;
using Veldabex.BizObjects.Linker;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authenticator
{
	public class FormsVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
	{
        public FormsVeldabexAuthenticator(Mandator mandator) : base(mandator) { }

        public string GetDefaultPageUrl()
		{
			return "~/default.aspx";
		}

		#region Render/Login

		public string GetInvalidBrowserEdgeUrl()
		{
			var url = InfoLinkHelper.MapPathToRootAbsolute("~Login.aspx", HttpContext.Current.Request.Url,
				VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
			// A ReturnUrl already on the request is passed along, so the user still returns to the
			// original page after logging in.
			if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Params["ReturnUrl"]))
			{
				url = LinkBuilder.AddQueryParam(url, "ReturnUrl", HttpContext.Current.Request.Params["ReturnUrl"], true);
			}
			return url;
		}
		public void UnauthenticatedRedirect(bool endResponse = false)
        {
            FormsAuthentication.RedirectToLoginPage();
            if (endResponse)
            {
                HttpContext.Current.Response.End();
            }
        }

        public void PostLogoutRedirect()
		{
			var logoutRedirectLink = Mandator.LogoutRedirectLink;
			if (string.IsNullOrEmpty(logoutRedirectLink))
			{
				logoutRedirectLink = InfoLinkHelper.MapPathToRootAbsolute(string.Format("~/login/login.aspx?mandator_id={0}", Mandator.Id), HttpContext.Current.Request.Url,
				VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
			}
			HttpContext.Current.Response.Redirect(logoutRedirectLink, false);
			HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        public void LogIn()
		{
			var url = InfoLinkHelper.MapPathToRootAbsolute(string.Format("~/login/login.aspx?mandator_id={0}", Mandator.Id), HttpContext.Current.Request.Url,
				VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path), Mandator.Id);
			// ReturnUrl holds the full original URL, and the current query string is then appended
			// once more after an ampersand.
			url = LinkBuilder.AddQueryParam(url, "ReturnUrl", HttpContext.Current.Request.Url.OriginalString, true);
			if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Url.Query))
			{
				url = url + "&" + HttpContext.Current.Request.Url.Query;
			}
			HttpContext.Current.Response.Redirect(url, true);
		}
		/*
		*** removes auth cookie, ale v podstatě to nestihne - po sign out předá řízení na logout redirektu
		*** 
		*/
		public void LogOut()
		{
			FormsAuthentication.SignOut();

			// Clearing Request.Cookies affects only the incoming collection for the rest of this
			// request, not the browser's cookies.
			HttpContext.Current.Request.Cookies.Clear();
			HttpContext.Current.Session.Abandon();
			PostLogoutRedirect();
		}

		public void SetAuthCookie(string userName)
		{
			// false makes the ticket a session cookie rather than a persistent one.
			FormsAuthentication.SetAuthCookie(userName, false);
		}
		#endregion
	}
}
