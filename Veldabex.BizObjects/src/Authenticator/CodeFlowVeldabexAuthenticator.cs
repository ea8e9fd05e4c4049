/*
 * Signs a user in with the OpenID Connect authorization code flow, using a form_post response. The
 * first LogIn call has no posted code, so it redirects to the authorization endpoint and stores a
 * random state in a cookie. The provider then posts code and state back, the state is compared
 * with the cookie, the code is exchanged at the token endpoint, and the id token's claims become a
 * persistent cookie identity. Failure in any of these steps leads to the not-authorized page with
 * the LoginFailed reason. The logout and redirect helpers mirror the other authenticators.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Newtonsoft.Json.Linq;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core.Enums;
using log4net;
using System.IdentityModel.Tokens.Jwt;

namespace Veldabex.BizObjects.Authenticator
{
    public class CodeFlowVeldabexAuthenticator : BaseVeldabexAuthenticator, IVeldabexAuthenticator
    {
        public CodeFlowVeldabexAuthenticator(Mandator mandator) : base(mandator) { }

        public string GetDefaultPageUrl()
        {
            return new VeldabexSettings(Mandator.GetSetting)
                .Authentications.RedirectUri;
        }

        public string GetInvalidBrowserEdgeUrl()
        {
            return Linker.InfoLinkHelper
                .MapPathToRootAbsolute(GetDefaultPageUrl(),
                HttpContext.Current.Request.Url, 
                HttpRuntime.AppDomainAppVirtualPath,
                Mandator.Id);
        }

		public void PostLogoutRedirect()
		{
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

        public void UnauthenticatedRedirect(bool endResponse = false)
        {
            var url = GetDefaultPageUrl();
            // Adds the mandator id only when the configured URL does not already carry it, so the
            // parameter is not duplicated.
            if (!url.Contains($"{UrlParams.MandatorId}="))
            {
                url = WELRODOR.Utils.LinkBuilder.AddQueryParam(GetDefaultPageUrl(),
                                UrlParams.MandatorId, Mandator.Id, true);
            }
            HttpContext.Current.Response.Redirect(url, endResponse);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public void LogIn()
        {
            // Empty on the first visit; present only when the identity provider posts back to this
            // page.
            var code = HttpContext.Current.Request.Form["code"];
            if (!AuthorizationCodeFlow(code))
            {
                NotAuthorizedRedirect(NotAuthorizedReason.LoginFailed);
            }
        }

        private bool AuthorizationCodeFlow(string code)
        {
            AuthenticationSettings authenticationSettings = new VeldabexSettings(Mandator.GetSetting).Authentications;
            if (string.IsNullOrEmpty(code))
            {
                var authorizationEndpoint =
                    $"{authenticationSettings.AuthorizationEndpoint}?client_id={authenticationSettings.ClientId}&response_type=code&scope=openid&response_mode=form_post&state={CreateState()}&redirect_uri={authenticationSettings.RedirectUri}";
                log.DebugFormat("request for the code = {0}", authorizationEndpoint);
                // Redirect with endResponse true ends the request by aborting the thread, so the
                // false return is not reached on this path.
                HttpContext.Current.Response.Redirect(authorizationEndpoint, true);
                return false;
            }

            var stateCookie = HttpContext.Current.Request.Cookies["oidc_state"];
            var returnedState = HttpContext.Current.Request.Form["state"];
            // A missing, empty or differing state means the post does not answer the request this
            // browser started, so the exchange is refused.
            if (stateCookie == null || string.IsNullOrEmpty(stateCookie.Value) || stateCookie.Value != returnedState)
            {
                log.Debug("state in form_post does not match");
                return false;
            }

            try
            {
                log.Debug("code in form_post received");
                using (var httpClient = new HttpClient())
                {
                    var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            {"client_id", authenticationSettings.ClientId},
                            {"client_secret", authenticationSettings.ClientSecret},
                            {"grant_type", "authorization_code"},
                            {"code", code},
                            {"scope", "openid profile"},
                            {"redirect_uri", authenticationSettings.RedirectUri}
                        });
                    formContent.Headers.Clear();
                    formContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                    var response = httpClient.PostAsync(authenticationSettings.TokenEndpoint, formContent).Result;
                    log.DebugFormat("response.StatusCode = {0}", response.StatusCode);
                    var responseContent = response.Content.ReadAsStringAsync().Result;

                    JObject token = JObject.Parse(responseContent);
                    JToken idToken = "";
                    // If the response has no id_token, idToken ends up null and the ToString call
                    // below throws, which the catch turns into a not-authorized redirect.
                    token.TryGetValue("id_token", out idToken);

                    // ReadJwtToken decodes the token's payload into claims, and each claim is
                    // logged at debug level.
                    var tokenS = new JwtSecurityTokenHandler().ReadJwtToken(idToken.ToString());
                    foreach (var claimItem in tokenS.Claims)
                    {
                        log.DebugFormat("Type = {0}, Value = {1}", claimItem.Type, claimItem.Value);
                    }

                    var claims = new List<Claim>();
                    claims.AddRange(tokenS.Claims);
                    // Besides the token's own claims, the identity keeps the raw id token and the
                    // mandator id under the claim type UrlParams.MandatorId.
                    claims.Add(new Claim("id_token", idToken.ToString()));
                    claims.Add(new Claim(UrlParams.MandatorId, Mandator.Id.ToString()));
                            var claimsIdentity = new ClaimsIdentity(claims, "Cookies");

                            var owinContext = HttpContext.Current.GetOwinContext();
                            owinContext.Authentication.SignIn(
                                new AuthenticationProperties {IsPersistent = true},
                                claimsIdentity);
                }
               
				// After sign-in the browser goes to the configured RedirectUri, this time carrying
				// the auth cookie and no posted code.
				HttpContext.Current.Response.Redirect(authenticationSettings.RedirectUri, false);
				return true;
			}
            catch (Exception e)
            {
                // Any exception from the exchange, the parsing or the sign-in is logged and sent
                // to the not-authorized page.
                log.Error(e);
                NotAuthorizedRedirect(NotAuthorizedReason.LoginFailed);
            }

            return false;
        }

        private static string CreateState()
        {
            // Format N gives 32 hex digits without dashes; the value is written as a raw
            // Set-Cookie header, and secure limits the cookie to HTTPS.
            var state = Guid.NewGuid().ToString("N");
            // SameSite=None lets the cookie come back with the identity provider's form_post.
            HttpContext.Current.Response.AppendHeader("Set-Cookie", $"oidc_state={state}; path=/; secure; HttpOnly; SameSite=None");
            return state;
        }

        public void LogOut()
        {
            // Signs out the scheme of the current identity, which is Cookies for a user signed in
            // by this class.
            HttpContext.Current.GetOwinContext().Authentication.SignOut(HttpContext.Current.User.Identity.AuthenticationType);
            PostLogoutRedirect();
        }

        public void SetAuthCookie(string userName)
        {
            OwinSetAuthCookie(userName);
        }
    }
}
