/*
 * Holds the mandator that every authenticator variant shares and provides two common steps: a
 * redirect to the not-authorized page and a cookie sign-in built from a user name.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using log4net;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authenticator
{
	public abstract class BaseVeldabexAuthenticator
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private Mandator _mandator = null;
        protected Mandator Mandator { get { return _mandator; } }
        public BaseVeldabexAuthenticator(Mandator mandator)
        {
            _mandator = mandator;  
        }

        public void NotAuthorizedRedirect(NotAuthorizedReason? reason = default(NotAuthorizedReason?))
        {
           
            // For an int, GetHashCode returns the value itself, so the reason goes out as its
            // numeric enum value, e.g. ?reason=2; with no reason the query is left off.
            var strReason = reason.HasValue ? String.Format("?reason={0}", ((int)reason).GetHashCode()) : "";
            HttpContext.Current.Response.Redirect(
                $"~/Login/NotAuthorized.aspx{strReason}", true);
           
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        protected void OwinSetAuthCookie(string userName)
		{
            IOwinContext owinContext = HttpContext.Current.GetOwinContext();
			if (owinContext != null)
			{
				var authenticationManager = owinContext.Authentication;
				var claims = new List<Claim>
						{
							new Claim("preferred_username", userName)
						};
				var authenticationType = "Cookies"; // CookieAuthenticationDefaults.AuthenticationType
				var claimsIdentity = new ClaimsIdentity(claims, authenticationType);

				// Clears any existing cookie identity first so the new one replaces it; the
				// sign-in is persistent and expires seven days from now.
				authenticationManager.SignOut(authenticationType);

				authenticationManager.SignIn(new AuthenticationProperties
				{
					IsPersistent = true,
					AllowRefresh = true,
					ExpiresUtc = new DateTimeOffset(DateTime.UtcNow.AddDays(7))
				}, claimsIdentity);

				// Sets the request user from the pending sign-in grant, so later code in the same
				// request already sees the signed-in principal.
				HttpContext.Current.User = authenticationManager.AuthenticationResponseGrant.Principal as IPrincipal;
			}
		}
	}
}
