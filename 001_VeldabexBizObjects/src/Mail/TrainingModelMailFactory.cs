using System;
using System.Collections.Generic;
using System.Globalization;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The mails of an action on a training event, with the training's data, the action's reason and
    /// lists and the affected user's name put in; the training's recipient sources apply.
    /// </summary>
    public class TrainingModelMailFactory : CoordinatedMailFactory<ITrainingModelContext>
    {
        public override void AddPlaceholders(ITrainingModelContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            var training = context.TrainingModel;
            var culture = CultureOf(languageId);
            placeholders["title"] = training?.Title;
            placeholders["tag"] = training?.Tag;
            placeholders["startDate"] = training?.StartDate.ToString("g", culture);
            placeholders["endDate"] = training?.EndDate.ToString("g", culture);
            placeholders["externalLink"] = training?.ExternalLink;
            placeholders["externalLinkLabel"] = training?.ExternalLinkLabel;
            placeholders["reason"] = context.Reason;
            placeholders["roleName"] = context.RoleName;
            placeholders["failedPreconditions"] = context.FailedPreconditions;
            placeholders["participantsList"] = context.ParticipantList;
            placeholders["executingUser"] = context.ExecutingUserName;
            placeholders["firstname"] = context.AffectedUserDetails?.FirstName;
            placeholders["lastname"] = context.AffectedUserDetails?.LastName;
        }

        protected override Guid? ContextIdOf(ITrainingModelContext context) => context.ContextId;

        protected override Guid? ItemIdOf(ITrainingModelContext context) => context.TrainingId;

        private static CultureInfo CultureOf(int languageId)
        {
            try
            {
                return languageId > 0 ? new CultureInfo(languageId) : CultureInfo.CurrentCulture;
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
        }
    }
}
