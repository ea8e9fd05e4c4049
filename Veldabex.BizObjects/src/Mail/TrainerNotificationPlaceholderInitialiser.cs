/*
 * Fills the placeholders of mails to a trainer from the context's training model and links. The
 * trainer's own name and logon are added only when the instance is built with withTrainer and the
 * context has affected user details. startdate and enddate each pass a null second date to
 * DateRangeFormatter, while daterange passes both dates.
 */
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Mails to a trainer: {title}, {startdate}, {enddate}, {daterange}, {externallink},
    /// {virtualSessionLink}, {mandStarterHome}; with the trainer, also {firstname}, {lastname}
    /// and {login} of the trainer (the affected user).
    /// </summary>
    public class TrainerNotificationPlaceholderInitialiser : IPlaceholderInitialiser<ITrainerNotificationContext>
    {
        /// <summary>
        /// Chosen per instance; when false, {firstname}, {lastname} and {login} get no value, so
        /// MessagePlaceholderCombiner leaves them in the text unless they are forced.
        /// </summary>
        private readonly bool _withTrainer;

        public TrainerNotificationPlaceholderInitialiser(bool withTrainer)
        {
            _withTrainer = withTrainer;
        }

        public void AddPlaceholders(ITrainerNotificationContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // TrainingModel must not be null; it is read without a check.
            var training = context.TrainingModel;
            placeholders["title"] = training.Title;
            placeholders["startdate"] = DateRangeFormatter.FormatDateRange(training.StartDate, null);
            placeholders["enddate"] = DateRangeFormatter.FormatDateRange(training.EndDate, null);
            placeholders["daterange"] = DateRangeFormatter.FormatDateRange(training.StartDate, training.EndDate);
            placeholders["externallink"] = training.ExternalLink;
            placeholders["virtualSessionLink"] = context.VirtualSessionLink;
            placeholders["mandStarterHome"] = context.MandStarterHome;
            // Without user details the three names are left out rather than set to null.
            if (_withTrainer && context.AffectedUserDetails != null)
            {
                placeholders["firstname"] = context.AffectedUserDetails.FirstName;
                placeholders["lastname"] = context.AffectedUserDetails.LastName;
                placeholders["login"] = context.AffectedUserDetails.Logon;
            }
        }
    }
}
