using System;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// What a booking or training action needs of the user who executes it, known by logon
    /// ("mandator\login").
    /// </summary>
    public interface IActionExecutingUser
    {
        bool UserHasFunction(string userLogon, Function functionToCheck);

        Mandator ActionMandator(Guid mandatorId);

        AppUser ExecutingUser(string userLogon);

        Func<string, string> UserResourceLookup(string userLogon);

        Func<string, object[], string> UserResourceLookupFormat(string userLogon);

        int UserId(string userLogon);

        void LogAction(Guid mandatorId, string userLogon, EnumAction action, string description,
            int executionTimeMs = 0, Guid? effectedObjectId = null, Guid? effectedObjectId2 = null,
            int? effectedObjectIntId = null, int? effectedObjectIntId2 = null);
    }
}
