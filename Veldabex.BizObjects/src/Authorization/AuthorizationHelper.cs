using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Authorization
{
    public static class AuthorizationHelper
    {
        /// <summary>
        /// The authorization of an object that a user creates: the user owns it, each of the
        /// user's organisation units gets the organisation-unit right and everyone the global
        /// right. No organisation-unit right gives no organisation-unit entries.
        /// </summary>
        public static Authorization GetAuthorizationDefaultForOwnerUser(AppUser owner, Right orgUnitRight, Right globalRight)
        {
            var ouPermissions = orgUnitRight == Right.None
                ? new Dictionary<Guid, Right>()
                : owner.OrganisationUnits.ToDictionary(ou => ou, ou => orgUnitRight);
            return new Authorization(globalRight, owner.UserId, ouPermissions);
        }
    }
}
