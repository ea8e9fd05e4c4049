using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The mails about a user's booking on a module (curriculum), with the module's title and
    /// availability and the user's name put in.
    /// </summary>
    public class ModuleMailFactory : CoordinatedMailFactory<IModuleNotificationContext>
    {
        public override void AddPlaceholders(IModuleNotificationContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            placeholders["titleForLearners"] = context.TitleForLearners;
            placeholders["startDate"] = context.StartDate;
            placeholders["endDate"] = context.EndDate;
            placeholders["firstname"] = context.AffectedUser?.Firstname;
            placeholders["lastname"] = context.AffectedUser?.Lastname;
        }

        protected override Guid? ItemIdOf(IModuleNotificationContext context) => context.ItemId;
    }
}
