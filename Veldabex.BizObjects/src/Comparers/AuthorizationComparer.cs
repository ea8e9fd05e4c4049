using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed an authorization: owner, global right and organisation-unit rights.
    /// </summary>
    public static class AuthorizationComparer
    {
        public static IEqualityComparer<Veldabex.BizObjects.Authorization.Authorization> ViewComparer => ModelComparer<Veldabex.BizObjects.Authorization.Authorization>.View;
    }
}
