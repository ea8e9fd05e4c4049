/*
 * Fills the venue mail placeholders from the training data and the booking context's texts for
 * rooms, media, parking and overnight stay. It tells the base CoordinatedMailFactory which
 * training location and which training the mail is about.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The venue's mails about a training event: {title}, {startdate}, {enddate}, {daterange},
    /// {location}, {rooms}, {media}, {hotelparking}, {trainingparking}, {overnightstay},
    /// {externallink}, {externallinklabel}, {mandatorlogo}; sent to the training location.
    /// </summary>
    public class TrainingBookingMailFactory : CoordinatedMailFactory<ITrainingBookingContext>
    {
        public override void AddPlaceholders(ITrainingBookingContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // TrainingData must not be null; it is read without a check.
            var training = context.TrainingData;
            placeholders["title"] = training.Title;
            // The single-date placeholders pass a null end date to DateRangeFormatter; daterange
            // passes both dates.
            placeholders["startdate"] = DateRangeFormatter.FormatDateRange(training.StartDate, null);
            placeholders["enddate"] = DateRangeFormatter.FormatDateRange(training.EndDate, null);
            placeholders["daterange"] = DateRangeFormatter.FormatDateRange(training.StartDate, training.EndDate);
            placeholders["location"] = training.Location;
            // Rooms, media and parking lists are put in as the context already gives them, as
            // ready-made text.
            placeholders["rooms"] = context.RoomsCSV;
            placeholders["media"] = context.MediaCSV;
            placeholders["hotelparking"] = context.HotelParkingLocationList;
            placeholders["trainingparking"] = context.TrainingParkingLocationList;
            placeholders["overnightstay"] = context.OvernightStay;
            placeholders["externallink"] = training.ExternalLink;
            placeholders["externallinklabel"] = training.ExternalLinkLabel;
            placeholders["mandatorlogo"] = context.MandatorLogo;
        }

        /// <summary>
        /// The training location's id becomes the context id and the training's id the item id;
        /// either may be null.
        /// </summary>
        protected override Guid? ContextIdOf(ITrainingBookingContext context) => context.TrainingLocationID;

        protected override Guid? ItemIdOf(ITrainingBookingContext context) => context.TrainingId;
    }
}
