using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authenticator
{
    /// <summary>
    /// Sign-in and sign-out of a mandator's users; the host creates the one its sign-in mode needs.
    /// </summary>
    public interface IVeldabexAuthenticator
    {
        string GetDefaultPageUrl();
        string GetInvalidBrowserEdgeUrl();
        void UnauthenticatedRedirect(bool endResponse = false);
        void NotAuthorizedRedirect(NotAuthorizedReason? reason = default(NotAuthorizedReason?));
        void PostLogoutRedirect();
        void LogIn();
        void LogOut();
        void SetAuthCookie(string userName);
    }
}
