/*
 * Builds one list entry per training event of a training title and appends each entry to the
 * caller's list. Core columns are copied only when they are not DBNull, and later columns are read
 * only if the result table contains them. Hotels are fetched per event and joined into one string.
 * Deadline dates pass through GetDateTimeBeforeNextDayMidnight. The overnight option is derived
 * from the overnight columns, the event's own start and end dates and the mandator's options, and
 * each entry is stamped with the title id and module id that were passed in.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;
    using static Veldabex.BizObjects.BOTraining;

    public static class LoadDateAndLocationTrainingTitleProperties
    {
        /// <summary>
        /// props is only appended to, never cleared, so a second call with the same list adds a
        /// second set of entries. hidePastEvents and moduleId go straight to the query, and
        /// hidePastEvents defaults to true.
        /// </summary>
        public static void Load(Guid mandatorId, Guid id, int userId, Guid? moduleId, List<OvernightOption> mandatorOvernightOptions, List<DateAndLocationTrainingTitleTab.Properties> props, bool? hidePastEvents = true)
        {
            var dt = BOTraining.GetTrainingsForTrainingTitle(mandatorId, false, id, userId, hidePastEvents, moduleId);
            foreach (DataRow row in dt.Rows)
            {
                // Each row gets a fresh Properties object. Fields whose column is DBNull keep
                // their defaults.
                var trainingInfo = new DateAndLocationTrainingTitleTab.Properties();
                if (row[Columns.ItemId] != DBNull.Value)
                {
                    trainingInfo.ItemId.SetValue(row[Columns.ItemId].GetGuid());
                }

                if (row[Columns.Title] != DBNull.Value)
                {
                    trainingInfo.Title.SetValue(row[Columns.Title].ToString());
                }

                if (row[Columns.StartDate] != DBNull.Value)
                {
                    trainingInfo.StartDate.SetValue(row[Columns.StartDate].GetDate());
                }

                if (row[Columns.EndDate] != DBNull.Value)
                {
                    trainingInfo.EndDate.SetValue(row[Columns.EndDate].GetDate());
                }

                if (row[Columns.Location] != DBNull.Value)
                {
                    trainingInfo.Location.SetValue(row[Columns.Location].ToString());
                }

                var sbhotels = new StringBuilder();

                // Das DataSet welches in GetTrainingsForTrainingTitle zurückgegeben wird, enthält keine Hotels, deshalb wird hier nochmal gezielt nach den Hotels gesucht
                var hotlesOfTraining = BOHotels.GetHotelsForTrainingEvent(row[Columns.TrainingId].GetGuid(), null);
                // Names are comma-joined with no trailing separator: hotels A and B give "A, B". A
                // hotel's titleForLearners wins over its hotelName unless it is empty or
                // whitespace. With no hotels an empty string is still set.
                for (int i = 0; i < hotlesOfTraining.Rows.Count; i++)
                {
                    var hotelName = !string.IsNullOrWhiteSpace(hotlesOfTraining.Rows[i][Columns.TitleForLearners].ToString())
                                        ? hotlesOfTraining.Rows[i][Columns.TitleForLearners].ToString()
                                        : hotlesOfTraining.Rows[i][Columns.HotelName].ToString();

                    sbhotels.Append(hotelName);

                    if (i != hotlesOfTraining.Rows.Count - 1)
                    {
                        sbhotels.Append(", ");
                    }
                }

                trainingInfo.Hotel.SetValue(sbhotels.ToString());

                // Education time is set only when both columns have values and canReceiveScore
                // equals 1. Any other score flag leaves EducationTime unset.
                if (row[Columns.CanReceiveScore] != DBNull.Value && row[Columns.PotentialUserEducationTime] != DBNull.Value && CommonHelper.GetInt(row[Columns.CanReceiveScore], 0) == 1)
                {
                    trainingInfo.EducationTime.SetValue(row[Columns.PotentialUserEducationTime].GetInt());
                }

                if (row[Columns.TrainingEventUserStatus] != DBNull.Value)
                {
                    trainingInfo.TrainingEventUserStatus.SetValue(row[Columns.TrainingEventUserStatus].ToString());
                }

                if (row[Columns.FreeSeatsCount] != DBNull.Value)
                {
                    trainingInfo.FreeSeatsCount.SetValue(row[Columns.FreeSeatsCount].GetInt());
                }

                if (row[Columns.WaitListCount] != DBNull.Value)
                {
                    trainingInfo.WaitListCount.SetValue(row[Columns.WaitListCount].GetInt());
                }

                if (row[Columns.FreeWaitListCount] != DBNull.Value)
                {
                    trainingInfo.FreeWaitListCount.SetValue(row[Columns.FreeWaitListCount].GetInt());
                }

                if (row[Columns.LatestCancelation] != DBNull.Value)
                {
                    // When GetDate yields a date, it is passed through
                    // GetDateTimeBeforeNextDayMidnight. When it yields null, the setter still
                    // receives null.
                    var latestCancellation = row[Columns.LatestCancelation].GetDate();
                    if (latestCancellation != null)
                    {
                        latestCancellation = latestCancellation.Value.GetDateTimeBeforeNextDayMidnight();
                    }

                    trainingInfo.LatestCancelation.SetValue(latestCancellation);
                }

                if (row[Columns.LatestBookingDate] != DBNull.Value)
                {
                    var latestBookingDate = row[Columns.LatestBookingDate].GetDate();
                    if (latestBookingDate != null)
                    {
                        latestBookingDate = latestBookingDate.Value.GetDateTimeBeforeNextDayMidnight();
                    }

                    trainingInfo.LatestBookingDate.SetValue(latestBookingDate);
                }

                // The columns below are checked with Columns.Contains because the result table may
                // not include them. A missing column leaves its field unset.
                if (dt.Columns.Contains(Columns.HasOvernightInformation))
                {
                    trainingInfo.HasOvernightInformation.SetValue(row[Columns.HasOvernightInformation].GetBool());
                }

                if (dt.Columns.Contains(Columns.OvernightStartDate) && dt.Columns.Contains(Columns.OvernightEndDate) && dt.Columns.Contains(Columns.OvernightRequired))
                {
                    // This reads the StartDate and EndDate values set earlier in this loop, so it
                    // must stay after those copies. A null result leaves OvernightOption unset;
                    // any other result is stored as an int.
                    var overnightOptionValue = BOTraining.GetOvernightOptionValue(row[Columns.OvernightStartDate].GetDate(), row[Columns.OvernightEndDate].GetDate(), row[Columns.OvernightRequired].GetBool(), trainingInfo.StartDate.Value, trainingInfo.EndDate.Value, mandatorOvernightOptions);

                    if (overnightOptionValue != null)
                    {
                        trainingInfo.OvernightOption.SetValue((int)overnightOptionValue.Value);
                    }
                }

                if (dt.Columns.Contains(Columns.CancellationPolicy))
                {
                    // A DBNull in these flag columns gives false rather than leaving the field
                    // unset.
                    trainingInfo.CancellationPolicy.SetValue(!row.IsNull(Columns.CancellationPolicy) && (row[Columns.CancellationPolicy]).GetBool(false));
                }

                if (dt.Columns.Contains(Columns.Requirements))
                {
                    trainingInfo.Requirements.SetValue(!row.IsNull(Columns.Requirements) && row[Columns.Requirements].GetBool(false));
                }

                if (dt.Columns.Contains(Columns.IsExpectationMandatory))
                {
                    trainingInfo.IsExpectationMandatory.SetValue(!row.IsNull(Columns.IsExpectationMandatory) && row[Columns.IsExpectationMandatory].GetBool(false));
                }

                // Expectations are set only when the column exists and is not null.
                if (dt.Columns.Contains(Columns.Expectations) && !row.IsNull(Columns.Expectations))
                {
                    trainingInfo.Expectations.SetValue(row[Columns.Expectations].ToString());
                }

                // Title id and module id come from the arguments, not the row, so every entry from
                // one call shares them.
                trainingInfo.TrainingTitleId.SetValue(id);
                trainingInfo.ModuleId.SetValue(moduleId);
                props.Add(trainingInfo);
            }
        }

        internal static class Columns
        {
            public const string ItemId = "id";

            public const string Title = "title";

            public const string StartDate = "startDate";

            public const string EndDate = "endDate";

            public const string Location = "location";

            public const string TrainingId = "trainingId";

            public const string HotelName = "hotelName";

            public const string TitleForLearners = "titleForLearners";

            public const string TrainingEventUserStatus = "trainingUserStatus";

            public const string FreeSeatsCount = "freeSeatsCount";

            public const string WaitListCount = "waitListCount";

            public const string FreeWaitListCount = "freeWaitListCount";

            public const string CanReceiveScore = "canReceiveScore";

            public const string PotentialUserEducationTime = "potentialUserEducationTime";

            public const string LatestCancelation = "latestCancellation";

            public const string LatestBookingDate = "latestBookingDate";

            public const string HasOvernightInformation = "hasOvernightInformation";

            public const string OvernightStartDate = "overnightStartDate";

            public const string OvernightEndDate = "overnightEndDate";

            public const string OvernightRequired = "overnightRequired";

            public const string CancellationPolicy = "cancellationPolicy";

            public const string Requirements = "requirements";

            public const string IsExpectationMandatory = "expectationMandatory";

            public const string Expectations = "bookingExpectations";
        }
    }
}
