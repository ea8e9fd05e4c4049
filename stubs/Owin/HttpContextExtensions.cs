// Stand-in for the System.Web host's GetOwinContext (Microsoft.Owin.Host.SystemWeb), which no package
// registry here serves: the request's one OWIN context, kept in the request's items.
using Microsoft.Owin;

namespace System.Web
{
    public static class HttpContextExtensions
    {
        private const string OwinContextKey = "owin.Context";

        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            var owinContext = context.Items[OwinContextKey] as IOwinContext;
            if (owinContext == null)
            {
                owinContext = new OwinContext();
                context.Items[OwinContextKey] = owinContext;
            }
            return owinContext;
        }
    }
}
