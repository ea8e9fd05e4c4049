// Stand-in for the OWIN authentication manager (Microsoft.Owin.Security), which no package registry
// here serves: it signs nobody in anywhere, it records the challenge, sign-in and sign-out it is asked for.
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; }
        AuthenticationResponseGrant AuthenticationResponseGrant { get; }
        AuthenticationResponseRevoke AuthenticationResponseRevoke { get; }
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
    }

    /// <summary>
    /// Each call replaces what was recorded before; in Katana a second Challenge adds its types to
    /// the recorded challenge, SignIn removes only the matching types from a recorded sign-out, and
    /// SignOut removes only the matching identities from a recorded grant. This stub keeps no merge
    /// and drops the other record entirely.
    /// </summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get; private set; }
        public AuthenticationResponseGrant AuthenticationResponseGrant { get; private set; }
        public AuthenticationResponseRevoke AuthenticationResponseRevoke { get; private set; }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, properties);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            AuthenticationResponseRevoke = null;
            AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal(identities), properties);
        }

        public void SignOut(params string[] authenticationTypes)
        {
            AuthenticationResponseGrant = null;
            AuthenticationResponseRevoke = new AuthenticationResponseRevoke(authenticationTypes);
        }
    }

    public class AuthenticationProperties
    {
        public string RedirectUri { get; set; }
        public bool IsPersistent { get; set; }
        public bool? AllowRefresh { get; set; }
        public System.DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes;
            Properties = properties;
        }

        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseGrant
    {
        public AuthenticationResponseGrant(ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            Principal = principal;
            Properties = properties;
        }

        public ClaimsPrincipal Principal { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
        {
            AuthenticationTypes = authenticationTypes;
        }

        public string[] AuthenticationTypes { get; }
    }
}
