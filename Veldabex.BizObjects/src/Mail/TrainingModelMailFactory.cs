/*
 * Fills the placeholder dictionary of a mail about an action on a training event from an
 * ITrainingModelContext. Event fields come from its TrainingModel, and action fields (reason,
 * role, participants, failed preconditions, executing user, session link) come from the context
 * itself. ContextIdOf and ItemIdOf give the base CoordinatedMailFactory the context id and the
 * training id.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Mails about an action on a training event: {title}, {tag}, {startdate}, {enddate},
    /// {daterange}, {externallink}, {externallinklabel}, {reason}, {rolename}, {participants},
    /// {failedPreconditions}, {executinguser}, {virtualSessionLink}.
    /// </summary>
    public class TrainingModelMailFactory : CoordinatedMailFactory<ITrainingModelContext>
    {
        public override void AddPlaceholders(ITrainingModelContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // TrainingModel is dereferenced with no null check, so a context without one throws
            // here before any placeholder is set.
            var training = context.TrainingModel;
            placeholders["title"] = training.Title;
            placeholders["tag"] = training.Tag;
            // The single-date keys pass null as the end date, while daterange passes both the
            // start and the end.
            placeholders["startdate"] = DateRangeFormatter.FormatDateRange(training.StartDate, null);
            placeholders["enddate"] = DateRangeFormatter.FormatDateRange(training.EndDate, null);
            placeholders["daterange"] = DateRangeFormatter.FormatDateRange(training.StartDate, training.EndDate);
            placeholders["externallink"] = training.ExternalLink;
            placeholders["externallinklabel"] = training.ExternalLinkLabel;
            placeholders["reason"] = context.Reason;
            placeholders["rolename"] = context.RoleName;
            placeholders["participants"] = context.ParticipantList;
            placeholders["failedPreconditions"] = context.FailedPreconditions;
            placeholders["executinguser"] = context.ExecutingUserName;
            placeholders["virtualSessionLink"] = context.VirtualSessionLink;
        }

        protected override Guid? ContextIdOf(ITrainingModelContext context) => context.ContextId;

        protected override Guid? ItemIdOf(ITrainingModelContext context) => context.TrainingId;
    }
}
