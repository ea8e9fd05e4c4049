using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Veldabex.BizObjects.Authenticator;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class AuthenticatorTests
    {
        private HttpSessionStateContainer _session;

        static AuthenticatorTests()
        {
            HostWebApplication();
        }

        /// <summary>What the ASP.NET host sets for its application domain; Response.Redirect and FormsAuthentication read it.</summary>
        internal static void HostWebApplication()
        {
            var root = Path.Combine(Path.GetTempPath(), "veldabex-web");
            Directory.CreateDirectory(root);
            AppDomain.CurrentDomain.SetData(".appPath", root);
            AppDomain.CurrentDomain.SetData(".appVPath", "/app");
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/app");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", root);
        }

        private HttpContext Request(string url, string query = "")
        {
            var context = new HttpContext(new HttpRequest("page.aspx", url, query), new HttpResponse(new StringWriter()));
            context.ApplicationInstance = new HttpApplication();
            _session = new HttpSessionStateContainer("s1", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, _session);
            HttpContext.Current = context;
            return context;
        }

        private static Mandator Mandator(params string[] settings)
        {
            var values = new Dictionary<string, string>();
            for (var i = 0; i < settings.Length; i += 2)
                values[settings[i]] = settings[i + 1];
            return TestData.Mandator(values);
        }

        [Fact]
        public void FederatedSignInChallengesTheMandatorsSchemeAndSignOutRevokesIt()
        {
            var mandator = Mandator("ida:Wtrealm", "https://lms.example/app/", "LogoutRedirectLink", "https://lms.example/bye");
            var context = Request("https://lms.example/app/page.aspx");
            var authenticator = new FederatedVeldabexAuthenticator(mandator);

            authenticator.LogIn();
            var challenge = context.GetOwinContext().Authentication.AuthenticationResponseChallenge;
            Assert.Equal(new[] { mandator.Name, "Cookies" }, challenge.AuthenticationTypes);
            Assert.Equal("https://lms.example/app/?mandator_id=" + mandator.Id, challenge.Properties.RedirectUri);

            authenticator.LogOut();
            Assert.Equal(new[] { mandator.Name, "Cookies" }, context.GetOwinContext().Authentication.AuthenticationResponseRevoke.AuthenticationTypes);
            Assert.Equal("https://lms.example/bye", context.Response.RedirectLocation);
        }

        [Fact]
        public void AzureSignOutWithoutLogoutLinkGoesBackToTheRedirectUri()
        {
            var mandator = Mandator("redirectUri", "https://lms.example/signin");
            var context = Request("https://lms.example/app/page.aspx");

            new AzureVeldabexAuthenticator(mandator).LogOut();

            Assert.Equal("https://lms.example/signin?mandator_id=" + mandator.Id, context.Response.RedirectLocation);
        }

        [Fact]
        public void OwinAuthCookieSignsTheUserInWithAPersistentCookieIdentity()
        {
            var context = Request("https://lms.example/app/page.aspx");

            new AzureVeldabexAuthenticator(Mandator()).SetAuthCookie("ada");

            var grant = context.GetOwinContext().Authentication.AuthenticationResponseGrant;
            Assert.True(grant.Properties.IsPersistent);
            Assert.Equal("Cookies", ((ClaimsIdentity)context.User.Identity).AuthenticationType);
            Assert.Equal("ada", ((ClaimsPrincipal)context.User).FindFirst("preferred_username").Value);
        }

        [Fact]
        public void CodeFlowWithoutCodeRedirectsToTheAuthorizationEndpoint()
        {
            var mandator = Mandator("AuthorizationEndpoint", "https://id.example/authorize", "ClientId", "lms", "redirectUri", "https://lms.example/signin");
            var context = Request("https://lms.example/app/page.aspx");

            // As in the ASP.NET host, Response.Redirect(url, true) ends the request by aborting its thread.
            var request = new Thread(() =>
            {
                HttpContext.Current = context;
                typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, null);
                try { new CodeFlowVeldabexAuthenticator(mandator).LogIn(); }
                catch (ThreadAbortException) { Thread.ResetAbort(); }
            });
            request.Start();
            request.Join();

            Assert.StartsWith("https://id.example/authorize?client_id=lms&response_type=code", context.Response.RedirectLocation);
            Assert.Contains("redirect_uri=https://lms.example/signin", context.Response.RedirectLocation);
        }

        [Fact]
        public void FormsSignInSendsToTheLoginPageWithTheReturnUrlAndSignOutEndsTheSession()
        {
            var mandator = Mandator();
            var context = Request("https://lms.example/app/page.aspx", "x=1");
            var authenticator = new FormsVeldabexAuthenticator(mandator);

            authenticator.LogIn();
            Assert.StartsWith("https://lms.example/app/login/login.aspx?mandator_id=" + mandator.Id + "&ReturnUrl=", context.Response.RedirectLocation);

            context = Request("https://lms.example/app/page.aspx");
            authenticator.LogOut();
            Assert.True(_session.IsAbandoned);
            Assert.Equal("https://lms.example/app/login/login.aspx?mandator_id=" + mandator.Id, context.Response.RedirectLocation);
        }
    }
}
