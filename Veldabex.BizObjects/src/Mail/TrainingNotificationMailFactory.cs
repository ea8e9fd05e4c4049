/*
 * Fills the placeholders of a mail about a changed training event from an
 * ITrainingNotificationContext. The dates arrive already formatted on the context and are copied
 * as they are. ItemIdOf gives the base class the training id.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Mails about a changed training event: {title}, {startdate}, {enddate}, {startDateOnly},
    /// {endDateOnly}, {startEndTime}, {dateRangeFormatted}, {externallink}, {mandatorlogo}, and
    /// {firstname}, {lastname}, {login} of the affected user.
    /// </summary>
    public class TrainingNotificationMailFactory : CoordinatedMailFactory<ITrainingNotificationContext>
    {
        public override void AddPlaceholders(ITrainingNotificationContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            placeholders["title"] = context.Title;
            placeholders["startdate"] = context.FormattedStartDate;
            placeholders["enddate"] = context.FormattedEndDate;
            placeholders["startDateOnly"] = context.FormattedStartDateOnly;
            placeholders["endDateOnly"] = context.FormattedEndDateOnly;
            placeholders["startEndTime"] = context.FormattedStartEndTime;
            placeholders["dateRangeFormatted"] = context.DateRangeFormatted;
            // Training and AffectedUserDetails may be null. The null-conditional then stores null
            // under the key instead of throwing, so externallink, firstname, lastname and login
            // are still present, holding null.
            placeholders["externallink"] = context.Training?.ExternalLink;
            placeholders["mandatorlogo"] = context.MandatorLogo;
            placeholders["firstname"] = context.AffectedUserDetails?.FirstName;
            placeholders["lastname"] = context.AffectedUserDetails?.LastName;
            // The {login} placeholder is taken from the Logon property.
            placeholders["login"] = context.AffectedUserDetails?.Logon;
        }

        protected override Guid? ItemIdOf(ITrainingNotificationContext context) => context.TrainingId;
    }
}
