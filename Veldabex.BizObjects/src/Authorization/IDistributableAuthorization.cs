using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    /// <summary>
    /// An object shared with other mandators: there it is shown with the distributed rights
    /// instead of its own.
    /// </summary>
    public interface IDistributableAuthorization
    {
        /// <summary>The global right that other mandators get.</summary>
        Right DistributedGlobalRight { get; }

        /// <summary>The organisation-unit rights that other mandators get.</summary>
        Dictionary<Guid, Right> DistributedOrganisationUnitsRights { get; }

        /// <summary>Replaces the object's rights by the distributed ones.</summary>
        void SetAuthorizationOfDistributedItem();
    }
}
