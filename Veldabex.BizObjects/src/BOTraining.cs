/*
 * Static members of the training business class wrap stored procedures and one scalar function.
 * Each method builds a SqlParameter list and runs it through DbAccess, or through Dapper for the
 * feedback tiles, then returns the first table, a single row, a success flag or mapped view
 * models. Optional dates and versions are either left out of the list or sent as nullable values,
 * depending on the method. Connections are released either in a finally block calling
 * CloseConnection or by a using block. SaveOvernightOption turns an overnight choice into
 * host-night dates, and GetOvernightOptionValue turns stored dates back into one of the allowed
 * choices.
 */
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static Dapper.SqlMapper;
using System.Web;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
#region Methods

        /// <summary>
        /// Sends the user, title, organisational units and target groups, plus optional event date
        /// bounds and the leaf-manager switch, to sp_GetUserCountForTrainingTitle, and returns the
        /// first table of the result as it comes back.
        /// </summary>
        public static DataTable GetUserCountForTrainingTitle(int currentUserId, Guid trainingTitle_id, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers, List<int> targetGroupIds, DateTime? eventsFromDate, DateTime? eventsUntilDate)
        {
            // The DbAccess is created before the try so that the finally block can close its
            // connection whether the query returns or throws.
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            parameters.Add(new SqlParameter("@trainingTitle_id", (trainingTitle_id)));
            // The id lists go through DbUtil.Param as single parameters and are always added, even
            // when the lists are empty.
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));

            // A date bound is added only when it has a value, so an open end means the procedure
            // gets no parameter at all rather than a null.
            if (eventsFromDate != null)
                parameters.Add(new SqlParameter("@eventsFromDate", eventsFromDate.Value));

            if (eventsUntilDate != null)
                parameters.Add(new SqlParameter("@eventsUntilDate", eventsUntilDate.Value));

            // The includeOnlyOULeafManagers flag is sent under the name @childManagersOnly.
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetUserCountForTrainingTitle", parameters);
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the first table from the location media overbooking check, or null when the call
        /// yields no dataset or no tables. A training id is sent only when one is given.
        /// </summary>
        public static DataTable CheckTrainingLocationMediaOverbooking(Guid location_id, DateTime startDate, DateTime endDate, Guid? training_id)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@location_id", location_id));
            parameters.Add(new SqlParameter("@startDate", startDate));
            parameters.Add(new SqlParameter("@endDate", endDate));

            if (training_id != null)
                parameters.Add(new SqlParameter("@training_id", training_id.Value));

            // The return inside the try still runs the finally, so the connection is closed before
            // the table reaches the caller.
            try
            {
                DataSet ds = db.GetDataSetRows("sp_CheckLocationMediaOverbooking", parameters);
                if (ds != null && ds.Tables.Count > 0)
                    return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// All requested title ids travel in one list parameter, so a single procedure call covers
        /// every title.
        /// </summary>
        public static DataTable GetUsersForTrainingTitleReservedUserNotifications(List<Guid> trainingTitle_ids)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(DbUtil.Param("@trainingTitle_ids", trainingTitle_ids));

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetUsersForTrainingTitleReservedUserNotifications", parameters);
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Success means Execute returned 0. Any other code gives false without throwing, so
        /// callers must check the result. The using block disposes the DbAccess after the call.
        /// </summary>
        public static bool ApplyMainFocusesToTrainingTitle(Guid trainingTitle_id, List<Guid> mainFocus_ids)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@trainingTitle_id", trainingTitle_id));
            parameters.Add(DbUtil.Param("@mainFocus_ids", mainFocus_ids));

            using (DbAccess db = new DbAccess())
            {
                return db.Execute("sp_ApplyMainFocusesToTrainingTitle", parameters) == 0;
            }
        }

        /// <summary>
        /// Takes the same parameters as ApplyMainFocusesToTrainingTitle and reads success the same
        /// way, but calls the removing procedure.
        /// </summary>
        public static bool RemoveMainFocusesFromTrainingTitle(Guid trainingTitle_id, List<Guid> mainFocus_ids)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@trainingTitle_id", trainingTitle_id));
            parameters.Add(DbUtil.Param("@mainFocus_ids", mainFocus_ids));

            using (DbAccess db = new DbAccess())
            {
                return db.Execute("sp_RemoveMainFocusesFromTrainingTitle", parameters) == 0;
            }
        }

        /// <summary>
        /// Returns null rather than an empty table when the procedure gives back no tables.
        /// </summary>
        public static DataTable GetTrainingTitleMainFocuses(Guid id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@trainingTitle_id", id));

            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingTitleMainFocuses", parameters);
                if (ds != null && ds.Tables.Count > 0)
                    return ds.Tables[0];
            }

            return null;
        }

        /// <summary>
        /// Only the title id is sent to sp_UpdateTrainingTitleMainFocusesVersion. As elsewhere, a
        /// return code of 0 is reported as true.
        /// </summary>
        public static bool UpdateTrainingTitleMainFocuses(Guid trainingTitle_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@trainingTitle_id", trainingTitle_id));

            using (DbAccess db = new DbAccess())
            {
                return db.Execute("sp_UpdateTrainingTitleMainFocusesVersion", parameters) == 0;
            }
        }

        public static DataTable GetTrainingEventDependencies(Guid training_id, int? version)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@training_id", training_id));
            if (version != null)
                parameters.Add(new SqlParameter("@version", version.Value));

            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingEventDependencies", parameters);
                if (ds != null && ds.Tables.Count > 0)
                    return ds.Tables[0];
            }

            return null;
        }

        public static List<TrainingTitleRelation> GetSubjectsByTrainingTitle(Guid trainingTitleId, int? mainVersion = null)
        {
            var storedProcedureName = "sp_GetSubjectsByTrainingTitle";

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId },
                new SqlParameter("@mainVersion", SqlDbType.Int) { Value = mainVersion }
            };

            DataSet dataSet;
            int errCode;

            using (var dbAccess = new DbAccess())
            {
                // This overload hands back the DataSet through an out parameter and returns an
                // error code. Both are kept after the DbAccess is disposed, since a DataSet holds
                // its rows in memory.
                errCode = dbAccess.GetDataSetRows(out dataSet, storedProcedureName, parameters);
            }

            // A null row set from ExtractDataRows counts as failure and becomes a
            // DatabaseException carrying the procedure name and error code.
            var rows = dataSet.ExtractDataRows(errCode);
            if (rows == null)
                throw new DatabaseException(storedProcedureName, errCode);

            return rows.Select(row =>
            {
                // A missing Id becomes Guid.Empty and a missing Title becomes null. The third
                // constructor argument is always false for these entries.
                TrainingTitleRelation entry = new TrainingTitleRelation(row.GetColumnValue(BOObjects.Columns.Id, Guid.Empty), row.GetColumnValue<string>(BOObjects.Columns.Title, null), false);

                return entry;
            }).ToList();
        }
        public static void UpdateTrainingTitleSubjects(Guid trainingTitleId, List<Guid> subjectIds, out int? mainVersion)
        {
            var storedProcedureName = "sp_UpdateTrainingTitleSubjects";

            var param_newMainVersion = new SqlParameter("@newMainVersion", SqlDbType.Int) { Direction = ParameterDirection.Output };

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId },
                DbUtil.Param("@subjectIds", subjectIds),
                param_newMainVersion
            };

            using (var db = new DbAccess())
            {
                // A nonzero code throws before the output parameter is read, so mainVersion is
                // only assigned on success.
                var errCode = db.Execute(storedProcedureName, parameters);

                if (errCode != 0)
                    throw new DatabaseException(storedProcedureName, errCode);

                // Mapping a null Value to DBNull lets one comparison handle both an unset output
                // and a database NULL. Either one gives mainVersion = null; otherwise the value is
                // cast to int.
                if ((param_newMainVersion.Value ?? DBNull.Value) != DBNull.Value)
                    mainVersion = (int)param_newMainVersion.Value;
                else
                    mainVersion = null;
            }
        }

        /// <summary>
        /// Reads a scalar from dbo.fn_GetTrainingFreeWaitlistSeats. CommonHelper.GetInt converts
        /// the result, with 0 passed as its fallback value. The mandator id is passed as the
        /// nullable value it arrives as.
        /// </summary>
        public static int GetTrainingFreeWaitlistSeats(Guid? mandator_id, Guid training_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@mandator_id", mandator_id) ,
                new SqlParameter("@training_id", training_id) ,
            };

            using (DbAccess db = new DbAccess())
            {
                object result = db.ExecuteScalarFunction("dbo.fn_GetTrainingFreeWaitlistSeats", parameters);
                return CommonHelper.GetInt(result, 0);
            }
        }

        /// <summary>
        /// Each property returns the matching ...Instance member, exposed only as IEqualityComparer
        /// of the model type. The next four properties follow the same pattern.
        /// </summary>
        public static IEqualityComparer<TrainingEventModel> TrainingEventViewComparer => TrainingEventViewComparerInstance;

        public static IEqualityComparer<TrainingEventModel.TrainingEventAgendaDay> TrainingEventDayViewComparer => TrainingEventDayViewComparerInstance;

        public static IEqualityComparer<TrainingEventModel.TrainingEventAgendaEntry> TrainingEventAgendaViewComparer => TrainingEventAgendaViewComparerInstance;

        public static IEqualityComparer<TrainingTitleModel> TrainingTitleViewComparer => TrainingTitleViewComparerInstance;

        public static IEqualityComparer<TrainingEventMainFocusModel> TrainingMainFocusViewComparer => TrainingMainFocusComparerInstance;
        #endregion

        /// <summary>
        /// Same pattern as GetTrainingTitleMainFocuses: the first table, or null when no table
        /// comes back.
        /// </summary>
        public static DataTable GetMainFocusesAssigned2Trainings(Guid trainingTitle_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@trainingTitle_id", trainingTitle_id));

            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetMainFocusesAssigned2Trainings", parameters);
                if (ds != null && ds.Tables.Count > 0)
                    return ds.Tables[0];
            }

            return null;
        }

        /// <summary>
        /// Uses the parameterless GetDataSetRows overload, because this procedure covers all
        /// training titles at once.
        /// </summary>
        public static DataTable GetMainFocusesAssigned2TrainingTitles()
        {
            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetMainFocusesAssigned2TrainingTitles");
                if (ds != null && ds.Tables.Count > 0)
                    return ds.Tables[0];
            }

            return null;
        }

        /// <summary>
        /// Builds a map from subject id to the TrainingEvents text. ToDictionary throws on a
        /// duplicate key, so each subject id, including the Guid.Empty used for rows with no id,
        /// may appear only once. Returns null when no table comes back.
        /// </summary>
        public static Dictionary<Guid, string> GetSubjectsAssignedToTrainingTitleEvents(Guid trainingTitleId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId }
            };

            using (var db = new DbAccess())
            {
                DataSet dataSet = db.GetDataSetRows("sp_GetSubjectsAssignedToTrainingTitleEvents", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                    return dataSet.Tables[0].AsEnumerable().ToDictionary(
                        row => row.GetColumnValue(Columns.SubjectId, Guid.Empty),
                        row => row.GetColumnValue<string>(Columns.TrainingEvents, null));
            }

            return null;
        }

        /// <summary>
        /// All three parameters are always added, and the optional ones carry their nullable
        /// values.
        /// </summary>
        public static DataRow GetTrainingInfo(Guid trainingId, int? trainingMainVersion = null, int? userId = null)
        {
           var parameters = new List<SqlParameter>
           {
               new SqlParameter("@trainingId", SqlDbType.UniqueIdentifier) { Value = trainingId },
               new SqlParameter("@trainingMainVersion", SqlDbType.Int) { Value = trainingMainVersion },
               new SqlParameter("@userId", SqlDbType.Int) { Value = userId },
           };

            using (var db = new DbAccess())
            {
                var storedProcedureName = "sp_GetItemInfoTraining";
                var dataSet = db.GetDataSetRows(storedProcedureName, parameters);
                // Takes the first row of the first table directly, so at least one row is
                // expected. The DataRow stays readable after the DbAccess is disposed because it
                // belongs to the in-memory DataSet.
                return dataSet.Tables[0].Rows[0];
            }
        }

        /// <summary>
        /// Returns true only when the chosen branch completes without an exception. Any exception
        /// is logged and turned into false. The day-before and following-day options read
        /// startDate.Value or endDate.Value, so a missing date there throws and is reported as
        /// false.
        /// </summary>
        public static bool SaveOvernightOption(Guid itemId, int userId, DateTime? startDate, DateTime? endDate, OvernightOption overnightOption)
        {
            var returnValue = false;
            try
            {
                switch (overnightOption)
                {
                    // add overnight via selected date option
                    case OvernightOption.ViaDate:
                        // The selected dates are stored unchanged, with the overnight flag set to
                        // true.
                        SetTrainingHostNightDates(itemId, userId, null, true, startDate, endDate);
                        break;
                    case OvernightOption.DayBefore:
                        // Example: a training from the 10th to the 12th is stored as nights from
                        // the 9th to the 12th.
                        SetTrainingHostNightDates(itemId, userId, null, true, startDate.Value.AddDays(-1), endDate);
                        break;
                    case OvernightOption.FollowingDay:
                        // The same training is stored as the 10th to the 13th, one day added after
                        // the end.
                        SetTrainingHostNightDates(itemId, userId, null, true, startDate, endDate.Value.AddDays(1));
                        break;
                    case OvernightOption.DayBeforeAndFollowingDay:
                        // Both shifts together give the 9th to the 13th for that training.
                        SetTrainingHostNightDates(itemId, userId, null, true, startDate.Value.AddDays(-1), endDate.Value.AddDays(1));
                        break;
                    // remove all overnights and host options
                    case OvernightOption.NotSpecified:
                    // NotSpecified and any value not listed in the switch remove the overnight and
                    // host data instead of writing it. Case order does not matter in a C# switch,
                    // so NoOvernight below is still matched.
                    default:
                        RemoveTrainingHostNightDates(itemId, userId);
                        break;
                    case OvernightOption.NoOvernight:
                        // NoOvernight stores a false flag with no dates, which is different from
                        // removing the entry.
                        SetTrainingHostNightDates(itemId, userId, null, false, null, null);
                        break;
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not kept.
                log.Error("Error ocured while saving overnight information for user self training booking. " + ex.Message);
            }

            return returnValue;
        }

        /// <summary>
        /// Maps stored overnight dates back to the option that would have produced them, comparing
        /// calendar dates only so times are ignored. An option is returned only if it appears in
        /// overnightOptions. Example: a training from the 10th to the 12th with stored dates of the
        /// 9th to the 13th gives DayBeforeAndFollowingDay if allowed. If that option is not
        /// allowed, or no pattern matches, the result falls through to NotSpecified when allowed,
        /// and null otherwise.
        /// </summary>
        public static OvernightOption? GetOvernightOptionValue(DateTime? start, DateTime? end, bool? isRequired, DateTime trainingStart, DateTime trainingEnd, List<OvernightOption> overnightOptions)
        {
            if (start.HasValue && end.HasValue && isRequired.HasValue)
            {
                if (isRequired.Value)
                {
                        // selected overnight starts at the training start date and ends at the training end date
                        if (start.Value.Date == trainingStart.Date)
                    {
                        if (end.Value.Date == trainingEnd.Date && overnightOptions.Contains(OvernightOption.ViaDate))
                            return OvernightOption.ViaDate;
                    }
                        // selected oversnight starts one day before the training start date and ends at the training end date
                        if (start.Value.Date == trainingStart.Date.AddDays(-1))
                    {
                        if (end.Value.Date == trainingEnd.Date && overnightOptions.Contains(OvernightOption.DayBefore))
                            return OvernightOption.DayBefore;
                    }
                        // selected overnight starts at the training start date and ends one day after the training end date
                        if (start.Value.Date == trainingStart.Date)
                    {
                        if (end.Value.Date == trainingEnd.Date.AddDays(1) && overnightOptions.Contains(OvernightOption.FollowingDay))
                            return OvernightOption.FollowingDay;
                    }
                        // selected overnight starts one day before the training start date and ends one day after the training end date
                        if (start.Value.Date == trainingStart.Date.AddDays(-1))
                    {
                        if (end.Value.Date == trainingEnd.Date.AddDays(1) && overnightOptions.Contains(OvernightOption.DayBeforeAndFollowingDay))
                            return OvernightOption.DayBeforeAndFollowingDay;
                    }
                }
                else
                {
                    // This branch is reached only when both dates exist and the required flag is
                    // false.
                    if (overnightOptions.Contains(OvernightOption.NoOvernight))
                        return OvernightOption.NoOvernight;
                }
            }
            // Also used when start, end or isRequired is missing.
            if (overnightOptions.Contains(OvernightOption.NotSpecified))
                return OvernightOption.NotSpecified;

            return null;
        }

        public static List<Web.ViewModel.ListEntries.TrainingFeedbackTileEntry> GetTrainingFeedbackItemTileEntries(int userId, Guid mandatorId, int recordsPerPage, Func<string, string> resourceString, string urlRoot, Uri requestUrl)
        {
            var mandator = BOMandator.GetMandator(mandatorId);
            var appUser = AppUser.Get(userId);

            var parameters = new Dapper.DynamicParameters(new
            {
                userId = userId,
                mandatorId = mandatorId,
                languageId = appUser.LanguageId,
                recordsPerPage = recordsPerPage,
                trainingsRequireParticipationForPoll = mandator.TrainingsRequireParticipationForPoll
            });
            parameters.Add("@recordsInDatabase", dbType: DbType.Int32, direction: ParameterDirection.Output);

            // The date-range labels and formats come from appUser.ResourceString, so they follow
            // the stored user's language, and separate days are shown without times.
            var rangeFormatOptions = new DateRangeFormatOptions
            {
                DateFormat = appUser.ResourceString("ShortDateFormatString"),
                TimeFormat = appUser.ResourceString("TimeOnlyString"),
                ShortRangeFormatFromLabel = appUser.ResourceString("LearnerDesktop.ToggleControl.Text.RestrictedFrom"),
                ShortRangeFormatToLabel = appUser.ResourceString("LearnerDesktop.ToggleControl.Text.RestrictedTill"),
                ExcludeTimeForSeparateDays = true,
            };

            // The connection is opened explicitly before the query and disposed when the using
            // block ends.
            using (var db = Database.CreateConnection())
            {
                db.Open();

                // Rows are dynamic, so a renamed column fails only at run time. ToList runs the
                // projection while the connection is still open. TrainingUrl stays null for an
                // empty TrainingId. Otherwise it becomes urlRoot +
                // Training/Details/<id>/?fromTile=1&lang=<ACCLanguage name>&<return-url
                // parameter>=<URL-encoded absolute request URL>. DateAndLocation is built from the
                // expiration dates, not from MinDate or MaxDate.
                var res = db.Query("sp_TileFeedbacks", parameters, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout)
                    .Select(row => new Web.ViewModel.ListEntries.TrainingFeedbackTileEntry
                    {
                        Id = row.TrainingId,
                        TrainingTitleId = row.TrainingTitleId,
                        TrainingTitleName = row.TrainingTitleName,
                        ProgressDescription = row.ProgressDescription,
                        TrainingTitle = row.TrainingTitle,
                        TrainingEventId = row.TrainingEventId,
                        TrainingEventTitle = row.TrainingEventTitle,
                        TrainingEventLevel = row.TrainingEventLevel,
                        NeededFeedbacks = row.NeededFeedbacks,
                        SubmittedFeedbacks = row.SubmittedFeedbacks,
                        ExpirationText = FeedbackExpirationText(new Func<string, string>(appUser.ResourceString), row.ExpirationStatus, row.ExpirationDate, row.ExpirationFromDate),
                        MinDate = row.MinDate,
                        MaxDate = row.MaxDate,
                        TrainingUrl = row.TrainingId == Guid.Empty
                            ? null
                            : urlRoot + "Training/Details/" + row.TrainingId + "/?fromTile=1&lang=" + ((ACCLanguage)appUser.LanguageId).ToString() + "&" + VeldabexApplication.PARAM_RETURN_URL + ("=" + HttpUtility.UrlEncode(requestUrl.AbsoluteUri)),
                        DateAndLocation = TileDateAndLocationStringBuilder.BuildTrainingDateString(row.ExpirationDate, row.ExpirationFromDate, null, null, null, null, false, null, rangeFormatOptions),
                    })
                    .ToList();

                return res;
            }
        }
        #region Helpers

        /// <summary>
        /// The function name is run through db.Execute. Any nonzero value it returns is read as
        /// booked, and zero as not booked.
        /// </summary>
        public static bool IsUserBookedOnTrainingTitle(Guid mandator_id, Guid trainingTitle_id, int user_id)
        {
            bool isBooked = false;

            using (DbAccess db = new DbAccess())
            {
                isBooked = (db.Execute("fn_IsUserBookedOnTrainingTitle", new List<SqlParameter>()
                {
                    new SqlParameter("@mandator_id", mandator_id),
                    new SqlParameter("@trainingTitle_id", trainingTitle_id),
                    new SqlParameter("@user_id", user_id),
                }) != 0);
            }

            return isBooked;
        }

        /// <summary>
        /// Guid.ToString gives lowercase hex with hyphens, and ToUpper turns it to uppercase. The
        /// check is an ordinal, case-sensitive substring test, so a path matches only if it holds
        /// the id in uppercase. An empty path list gives false.
        /// </summary>
        public static bool IsUserOrganizer(List<string> userOrgUnitPaths, Guid trainingOrganizerId)
        {
            string strOrganizerID = trainingOrganizerId.ToString().ToUpper();
            return userOrgUnitPaths.Any(ou => ou.Contains(strOrganizerID));
        }

        
        #endregion
    
        /// <summary>
        /// Has the same shape as GetUserCountForTrainingTitle, scoped to a mandator and a training
        /// title: date bounds are added only when set, and both id lists are always sent.
        /// </summary>
        public static DataTable GetTrainingTitleFeedbackStats(Guid mandatorId, Guid trainingTitleId, List<Guid> orgUnitIds, List<int> targetGroupIds, DateTime? startDate, DateTime? endDate)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            parameters.Add(new SqlParameter("@trainingTitleId", trainingTitleId));

            if (startDate != null)
                parameters.Add(new SqlParameter("@startDate", startDate));

            if (endDate != null)
                parameters.Add(new SqlParameter("@endDate", endDate));

            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingTitleFeedbackStats", parameters);
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// The event-level counterpart of GetTrainingTitleFeedbackStats, with the same optional
        /// dates and list parameters, keyed by training event id.
        /// </summary>
        public static DataTable GetTrainingEventFeedbackStats(Guid mandatorId, Guid trainingEventId, List<Guid> orgUnitIds, List<int> targetGroupIds, DateTime? startDate, DateTime? endDate)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            parameters.Add(new SqlParameter("@trainingEventId", trainingEventId));
            
            if (startDate != null)
                parameters.Add(new SqlParameter("@startDate", startDate));

            if (endDate != null)
                parameters.Add(new SqlParameter("@endDate", endDate));

            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetTrainingEventFeedbackStats", parameters);
                return ds.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Turns each open-feedback training row into a tile. Title and description both come from
        /// titleForLearners, with the description stripped of HTML. The status is always Success,
        /// and its text fills placeholders {0} and {1} with doneFeedbacks and neededFeedbacks, each
        /// defaulting to 0.
        /// </summary>
        public static List<Web.UI.ViewModel.DTO.React.TileData> GetUserOpenFeedbacks(Mandator mandator, int userId, string urlRoot, Uri requestUrl, Func<string, string> resourceString)
        {
            var trainingsWithOpenFeedbacks = GetUserTrainingsWithOpenFeedback(mandator.Id, userId, mandator.TrainingsRequireParticipationForPoll);
            var result = new List<Web.UI.ViewModel.DTO.React.TileData>();
            foreach (DataRow trainingWithOpenFeedback in trainingsWithOpenFeedbacks.Rows)
            {
                var item = new Web.UI.ViewModel.DTO.React.TileData()
                {
                    hoverText = resourceString("General.Open"),
                    textButtonIcon = "info",
                    itemType = ItemType.Training,
                    textButtonTooltip = resourceString("LearnerDesktop.Card.GoToInfo.Tooltip"),
                    description = HtmlStringTools.HtmlToPlainText(trainingWithOpenFeedback.GetColumnValue<string>("titleForLearners", null)),
                    title = trainingWithOpenFeedback.GetColumnValue<string>("titleForLearners", null),
                    itemId = trainingWithOpenFeedback.GetColumnValue<Guid>("id", default).ToString(),
                };

                // The link generator is built after item.itemId is set, because it links to that
                // id. It also reloads the user with AppUser.Get on every row.
                var linker = Linker.LinkerFactory.CreateGenerator(
                    new Linker.LinkSpecification
                    {
                        LinkedObjectId = item.itemId,
                        LinkedObjectType = LinkedObjectType.Training,
                        LinkType = Linker.ItemLinkType.Info,
                    },
                    mandator,
                    AppUser.Get(userId),
                    requestUrl,
                    urlRoot,
                    false);

                item.itemLink = linker.GenerateLink();

                item.status = new Web.ViewModel.DTO.React.StatusBar
                {
                    status = Web.ViewModel.DTO.React.Enums.StatusLevel.Success,
                    text = string.Format(resourceString("LearnerDesktop.Feedbacks.Progress.Tooltip"), trainingWithOpenFeedback.GetColumnValue<int>("doneFeedbacks", 0), trainingWithOpenFeedback.GetColumnValue<int>("neededFeedbacks", 0))
                };

                item.pictograms = new List<Web.ViewModel.DTO.React.Pictogram>();
                // The single pictogram shows the range from the availableFrom and availableTo
                // columns of the row.
                item.pictograms.Add(new Web.ViewModel.DTO.React.Pictogram
                {
                    className = Web.ViewModel.DTO.React.Enums.SpriteIconName.Date_ClassRoom.ToString(),
                    text = WELRODOR.Utils.DateFormatting.DateRangeFormatter.FormatDateRange(trainingWithOpenFeedback, "availableFrom", "availableTo", null),
                    tooltipText = resourceString("LearnerDesktop.Item.InfoPage.ToolTip.DateAndlocation"),
                });

                result.Add(item);
            }

            return result;
        }
    }

}
