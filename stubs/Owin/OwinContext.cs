// Stand-in for the OWIN pipeline's context (Microsoft.Owin), which no package registry here serves:
// one context a request, whose authentication manager records what it is asked to do.
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IAuthenticationManager Authentication { get; }
    }

    public class OwinContext : IOwinContext
    {
        public IAuthenticationManager Authentication { get; } = new AuthenticationManager();
    }
}
