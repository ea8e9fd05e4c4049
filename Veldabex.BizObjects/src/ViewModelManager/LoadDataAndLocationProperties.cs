/*
 * Fills a training event's date-and-location tab from its agenda rows, then adds its locations,
 * hotels, overnight dates, trainers, rooms and contact persons. The first agenda row supplies the
 * location and the overall start and end dates. When both dates exist, the date text is either one
 * formatted range or, for multi-row agendas, an HTML list built day by day. In that list, the
 * timed rows of a day are summed into one from-to range and untimed rows become a bare date. The
 * lookups at the end run whether or not an agenda table came back.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Text;
    using WELRODOR.Utils;
    using WELRODOR.Utils.DateFormatting;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDataAndLocationProperties
    {
        /// <summary>
        /// props is filled in place and nothing is returned. localize turns resource keys into
        /// display text and is only called when both overall dates are present.
        /// </summary>
        public static void Load(Guid id, int userId, Func<string, string> localize, DateAndLocationTab.Properties props)
        {
            DataTable dtAgenda = BOItems.GetTrainingAgendaEntriesInfo(id);
            if (dtAgenda != null)
            {
                // Location and the overall date bounds come from the first row only. Later rows
                // are read only in the per-day loop.
                DataRow row = dtAgenda.Rows[0];
                var location = row[Columns.LOCATION].ToString();
                // An empty location leaves props.Location unchanged.
                if (!string.IsNullOrEmpty(location))
                {
                    props.Location.SetValue(location);
                }

                if (row[Columns.STARTDATE] != DBNull.Value && row[Columns.ENDDATE] != DBNull.Value)
                {
                    var rangeOptions = new DateRangeFormatOptions { RangeOClockSuffix = localize("LearnerDesktop.ToggleControl.Text.OClock"), ExcludeTimeForSeparateDays = false, ToDateSeparator = " -<br/> " };
                    // The per-day list is built only when the table has more than one row and the
                    // count of active rows without a duration is not exactly two. Otherwise the
                    // single range below is used. Example: three rows, two of them active and
                    // untimed, give a count of two, so the plain range is shown.
                    if (dtAgenda.AsEnumerable().Count(date => date.Field<bool?>(Columns.ACTIVEDAY) is { } active && active && !date.Field<int?>(Columns.DURATION).HasValue) != 2 &&
                        dtAgenda.Rows.Count > 1)
                    {
                        var trainingStartDate = row[Columns.STARTDATE].GetDate();
                        var agendaString = new StringBuilder();
                        // The running minute total, the current day number and that day's first
                        // start time together form one pending range. A day number of -1 means no
                        // timed day has been opened yet.
                        var totalMinuteBeginnig = 0;
                        var startedDatNummer = -1;
                        DateTime? startTime = null;
                        DateTime? endTime = null;

                        foreach (DataRow agendaItem in dtAgenda.Rows)
                        {
                            // Rows whose active flag is false or null are skipped entirely.
                            if (!agendaItem[Columns.ACTIVEDAY].GetBool(false))
                            {
                                continue;
                            }

                            var duration = agendaItem[Columns.DURATION].GetInt();
                            if (duration != null)
                            {
                                var dayNumber = agendaItem[Columns.DAYNUMBER].GetInt();
                                // A new day number closes the pending day. Its range starts at
                                // that day's first start time and ends after the summed durations,
                                // placed on the training start date shifted by the day number.
                                // Example: a start of 09:00 with rows of 90 and 60 minutes gives
                                // 09:00 to 11:30.
                                if (dayNumber != startedDatNummer)
                                {
                                    if (startTime != null && startedDatNummer > -1)
                                    {
                                        endTime = startTime.Value.AddMinutes(totalMinuteBeginnig);
                                        agendaString.Append(DateRangeFormatter.FormatDateRange(new DateTime(trainingStartDate.Value.Year, trainingStartDate.Value.Month, trainingStartDate.Value.Day, startTime.Value.Hour, startTime.Value.Minute, 0).AddDays((float)startedDatNummer),
                                                                                               new DateTime(trainingStartDate.Value.Year, trainingStartDate.Value.Month, trainingStartDate.Value.Day, endTime.Value.Hour, endTime.Value.Minute, 0).AddDays((float)startedDatNummer),
                                                                                               rangeOptions));
                                        agendaString.Append("<br/>");
                                    }

                                    startedDatNummer = dayNumber.Value;
                                    totalMinuteBeginnig = 0;
                                    // Only the first timed row of a day supplies the start time;
                                    // later rows of that day only add their duration. Resetting
                                    // endTime tells the check after the loop that a day is still
                                    // pending.
                                    startTime = agendaItem[Columns.STARTTIME].GetDate().Value;
                                    endTime = null;
                                }

                                totalMinuteBeginnig += duration.Value;
                            }
                            else
                            {
                                var singleDateFormatOptions = new SingleDateFormatOptions();

                                // Untimed rows are written at once as a date offset by their day
                                // number. They can therefore appear before a timed day whose range
                                // is still pending.
                                var dateTimeTxt = trainingStartDate.Value.AddDays(agendaItem[Columns.DAYNUMBER].GetInt().Value);
                                agendaString.Append($"{dateTimeTxt.ToString(singleDateFormatOptions.DateFormat)}").Append("<br/>");
                            }
                        }

                        // The last timed day has no following day to trigger the flush, so it is
                        // written here.
                        if (startTime != null && endTime == null)
                        {
                            endTime = startTime.Value.AddMinutes(totalMinuteBeginnig);
                            agendaString.Append(DateRangeFormatter.FormatDateRange(new DateTime(trainingStartDate.Value.Year, trainingStartDate.Value.Month, trainingStartDate.Value.Day, startTime.Value.Hour, startTime.Value.Minute, 0).AddDays((float)startedDatNummer),
                                                                                   new DateTime(trainingStartDate.Value.Year, trainingStartDate.Value.Month, trainingStartDate.Value.Day, endTime.Value.Hour, endTime.Value.Minute, 0).AddDays((float)startedDatNummer),
                                                                                   rangeOptions));
                            agendaString.Append("<br/>");
                        }

                        props.Date.SetValue(agendaString.ToString());
                    }
                    else
                    {
                        DateTime? fromDate = row[Columns.STARTDATE].GetDate();
                        DateTime? toDate = row[Columns.ENDDATE].GetDate();
                        // For the single range, the separator becomes the localized RestrictedTill
                        // text and the o'clock suffix is cleared.
                        rangeOptions.ToDateSeparator = $" {localize("LearnerDesktop.ToggleControl.Text.RestrictedTill")} ";
                        rangeOptions.RangeOClockSuffix = string.Empty;
                        props.Date.SetValue(DateRangeFormatter.FormatDateRange(fromDate, toDate, rangeOptions));
                    }
                }
            }

            // These lookups depend only on id and userId and also run when no agenda table was
            // returned.
            props.Locations = BOTrainingLocations.GetTrainingLocationsForTrainingEvent(id);
            props.Hotels = BOHotels.GetHotelsForTrainingEvent(id, userId);
            props.OvernightDates = BOHotels.GetOvernightDateForTrainingUser(id, userId);
            props.Trainers = BOTrainers.SelectForTrainingAndUser(id, userId, false);
            props.TrainingRooms = BOTrainingLocations.GetRoomsForTraining(id);
            props.ContactPersons = BOTraining.GetContactPersons(id);
        }

        internal static class Columns
        {
            public const string STARTDATE = "startDate";

            public const string ENDDATE = "endDate";

            public const string LOCATION = "location";

            public const string STARTTIME = "startTime";

            public const string DURATION = "duration";

            public const string DAYNUMBER = "dayNumber";

            public const string ACTIVEDAY = "active";
        }
    }
}
