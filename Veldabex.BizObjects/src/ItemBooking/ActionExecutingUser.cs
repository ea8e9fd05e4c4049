/*
 * Looks up a user by logon name and exposes that user's rights, name, id, resource and date
 * formatting lookups, and mandator through IActionExecutingUser. Callers such as the training
 * booking factory can then use the interface instead of the static AppUser and BOMandator calls.
 * Every member fetches the user again with AppUser.Get, and nothing is cached between calls.
 */
using System;
using System.Data;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking
{
    [Serializable]
    public class ActionExecutingUser : IActionExecutingUser
    {
        public bool UserHasFunction(string userLogon, Function functionToCheck)
        {
            return AppUser.Get(userLogon).HasFunction(functionToCheck);
        }

        public Mandator ActionMandator(Guid mandatorId)
        {
            return BOMandator.GetMandator(mandatorId);
        }

        public string UserFullName(string userLogon)
        {
            return AppUser.Get(userLogon).FullName;
        }

        public AppUser ExecutingUser(string userLogon)
        {
            return AppUser.Get(userLogon);
        }

        /// <summary>
        /// The returned delegate is bound to the AppUser instance fetched here, so later calls
        /// through it use that instance without fetching again.
        /// </summary>
        public Func<string, string> UserResourceLookup(string userLogon)
        {
            return AppUser.Get(userLogon).ResourceString;
        }

        public Func<string, object[], string> UserResourceLookupFormat(string userLogon)
        {
            return AppUser.Get(userLogon).ResourceStringFormat;
        }

        public Func<DataRow, string, string> UserGetDateTimeString(string userLogon)
        {
            return AppUser.Get(userLogon).GetDateTimeString;
        }

        public int UserId(string userLogon)
        {
            return AppUser.Get(userLogon).UserId;
        }

        public void LogAction(Guid mandatorId, string userLogon, EnumAction action, string description,
            int executionTimeMs = 0, Guid? effectedObjectId = null, Guid? effectedObjectId2 = null,
            int? effectedObjectIntId = null, int? effectedObjectIntId2 = null)
        {
            // The logon is turned into the numeric user id that AppUser.LogAction takes, and the
            // other arguments pass through unchanged.
            AppUser.LogAction(mandatorId, AppUser.Get(userLogon).UserId, action, description, executionTimeMs,
                effectedObjectId, effectedObjectId2, effectedObjectIntId, effectedObjectIntId2);
        }
    }
}
