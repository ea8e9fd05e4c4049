/*
 * Reads a user's education history (learning history) from stored procedures and turns the raw
 * rows into display tables, one per content type. The three public GetUserHistoryForEducationCard*
 * entry points each build a SearchOptions for a learner or admin view and pass it to
 * GetUserHistoryForEducationCard. That method maps every filter onto parameters of
 * sp_GetUserHistoryForEducationCard and reports the total row count back through the Paging
 * object. The Create*Table methods build the empty tables whose column names HandleRow writes
 * into. HandleRow sends each raw row to the table for its item type, filling it through
 * HandleAssignment, HandleCertificate and AdditionalTitleForLearnerInformation. The other database
 * methods are small procedure wrappers for counts, validation lists and item details.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using WELRODOR.Utils.DateFormatting;
using WELRODOR.Utils;
using log4net;
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Sorting;
using Veldabex.Core.Enums.Filtering;
using Veldabex.Core.DTO.Filters;
using Veldabex.BizObjects.DTO;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Static helpers with no shared mutable state besides the logger. Each method that queries the
    /// database creates its own DbAccess and closes it in a finally block, so no connection
    /// outlives a call.
    /// </summary>
    public class BOEducationCard
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOEducationCard));

        /// <summary>
        /// Raw column names of the education history rows. StartDate and EndDate are checked with
        /// Columns.Contains before they are read, because the returned table may lack them.
        /// </summary>
        public static class Columns
        {
            public const string Id = "id";
            public const string Title = "title";
            public const string ItemTypeId = "itemType_id";
            public const string StartDate = "startDate";
            public const string EndDate = "endDate";
            public const string Status = "status";
            public const string CompletedValue = "completed";
            public const string EducationTimeId = "educationTime_id";
            public const string CertificateId = "certificate_id";
            public const string AssignmentMode = "assignmentMode";
            public const string StatusId = "status_id";
            public const string Version = "version";
        }

        /// <summary>
        /// Appends the titleAddition to the exiisting title.
        /// </summary>
        /// <param name="row">DataRows contains the titleForLearnerColumn to be altered.</param>
        /// <param name="titleAddtion">This string is going to be appended at the end of existing title.</param>
        /// <param name="titleForLearnerColumn">The column in row to be altered.</param>
        public static void AdditionalTitleForLearnerInformation(DataRow row, string titleAddtion, string titleForLearnerColumn = "titleForLearners")
        {
            // Does nothing for a null row or an empty suffix. An empty suffix is the normal case
            // when HandleRow found no expired, archived, deleted or supplement flag, so callers
            // can pass the suffix without checking it.
            if (row != null && !string.IsNullOrEmpty(titleAddtion))
            {
                // remove leading " /" cause the previous title appended with the same string
                if (titleAddtion.StartsWith(" /")) titleAddtion = titleAddtion.Trim().Substring(1).Trim();

                // The column's current text is read and overwritten in place, so calling this
                // twice adds two bracketed groups. Example: the suffix " / A / B" is trimmed to "/
                // A / B", the first character is dropped to give " A / B", and a second trim gives
                // "A / B". A title "T" then becomes "T (A / B)". A DBNull title turns into an
                // empty string, giving " (A / B)". Only the first leading slash is removed; the
                // inner separators stay.
                row[titleForLearnerColumn] = string.Format("{0} ({1})", row[titleForLearnerColumn].ToString(), titleAddtion);
            }
        }



        /// <summary>
        /// Determines desired soting mode enumeration entry.
        /// </summary>
        /// <param name="field">Target field identifier (may be "fulldate").</param>
        /// <param name="ascDesc">"asc" for ascending, "desc" for descending.</param>
        /// <returns>Enumeration entry represeting sorting request.</returns>
        public static EducationCard DetermineSortSpec(string field, string ascDesc)
        {
            // ByTitle is the fallback. A null or empty field returns ascending title order, and
            // ascDesc is not read at all in that case.
            EducationCard sortMode = EducationCard.ByTitle;

            if (!string.IsNullOrEmpty(field))
            {
                // Only the exact, case-sensitive value "fulldate" selects date sorting; any other
                // non-empty field keeps ByTitle.
                if (field == "fulldate")
                    sortMode = EducationCard.ByDate;

                // Descending order is found by adding one to the enum value, so each descending
                // EducationCard entry must come directly after its ascending one; "fulldate" with
                // "desc" yields ByDate + 1. The comparison is case-sensitive. It runs only when
                // field is non-empty, and then ascDesc must not be null because Equals is called
                // on it.
                if (ascDesc.Equals("desc"))
                    sortMode = sortMode + 1; // sorting desc 
            }

            return sortMode;
        }

        /// <summary>
        ///   Should be called within StatsControl using variable "MandatorId" and "User.ID" 
        ///   Provides a new datatable with StatsLearners within the users history
        /// </summary>
        /// <param name="current_user_id">UserId of acting user of calling context</param>
        /// <param name="mandator_id">global MandatorId</param>
        /// <param name="optionMode">Option Mode for qualifications</param>
        /// <param name="type">a optional itemType Type of document eg Themes to filter</param>
        /// <param name="isAuthorisedForAllContentRegardlessOfTG">authorized for all target groups content </param>
        /// <returns> DataTable containing union result of all queried tables as defined in sp_GetUserHistoryForEducationCard </returns>
        public static DataTable GetUserHistoryForEducationCardLearner(
            int current_user_id,
            Guid mandator_id,
            int optionMode,
            ItemType type,
            bool isAuthorisedForAllContentRegardlessOfTG)
        {
            // The learner view searches the user's own history: area Learner, active items only,
            // no leaf-manager restriction, and the given type. Qualification mode is passed as
            // true only when optionMode equals OptionMode.Qualification's number; any other number
            // passes false.
            SearchOptions options = new SearchOptions(current_user_id, optionMode == (int)OptionMode.Qualification)
            {
                Types = type,
                OULeafManagersOnly = false,
                Area = EducationCardArea.Learner,
                Status = ItemsStatus.Active,
                IsAuthorizedForAllTgsContent = isAuthorisedForAllContentRegardlessOfTG
            };
            // No paging is passed, so the core method uses a local Paging and the total count is
            // thrown away. Results are sorted by title. No mandator display-type list is given, so
            // the type filter is exactly the single type argument, even when that is
            // ItemType.Unknown.
            DataTable result = GetUserHistoryForEducationCard(current_user_id, mandator_id, options, null, EducationCard.ByTitle);

            // The mandator is looked up after the query. A null mandator, a false setting or a
            // null result leaves the dates exactly as the procedure returned them.
            Mandator mandator = BOMandator.GetMandator(mandator_id);
            if (mandator?.RemoveTimeFromDatesInEducationHistory == true && result != null)
            {
                foreach (DataRow row in result.Rows)
                {
                    // Column presence is checked on every row and DBNull cells are skipped, so a
                    // result without date columns passes through unchanged. .Date keeps the day
                    // and sets the time to midnight; a value at 14:30 becomes 00:00 of the same
                    // day. The cell is overwritten in the returned table itself.
                    if (result.Columns.Contains(Columns.StartDate) && row[Columns.StartDate] != DBNull.Value)
                        row[Columns.StartDate] = CommonHelper.GetDate(row[Columns.StartDate]).Value.Date;

                    if (result.Columns.Contains(Columns.EndDate) && row[Columns.EndDate] != DBNull.Value)
                        row[Columns.EndDate] = CommonHelper.GetDate(row[Columns.EndDate]).Value.Date;
                }
            }

            return result;
        }

        /// <summary>
        ///   Should be called within StatsControl using variable "MandatorId" and "User.ID" 
        ///   Provides a new datatable with StatsUsers within the users history
        /// </summary>
        /// <param name="current_user_id">UserId of acting user of calling context</param>
        /// <param name="mandator_id">global MandatorId</param>
        /// <param name="search">SearchOptions object with defined target ou IDs and target group IDs</param>
        /// <param name="pagingOptions">Paging information (optional).</param>
        /// <param name="sortMode">The order the result set is sorted (optional).</param>
        /// <returns> DataTable containing union result of all queried tables as defined in sp_GetUserHistoryForEducationCard </returns>
        public static DataTable GetUserHistoryForEducationCardAdminUser(int current_user_id, Guid mandator_id, SearchOptions search, Paging pagingOptions = null, EducationCard sortMode = EducationCard.ByTitle)
        {
            // This writes into the caller's SearchOptions object, so the leaf-manager flag is
            // still false on it after the call. All other filters, and the paging and sorting
            // arguments, pass through unchanged.
            search.OULeafManagersOnly = false;
            return GetUserHistoryForEducationCard(current_user_id, mandator_id, search, pagingOptions, sortMode);
        }

        /// <summary>
        ///   Should be called within StatsControl using variable "MandatorId" and "User.ID" 
        ///   Provides a new datatable with StatsUsers within the users history
        /// </summary>
        /// <param name="current_user_id">UserId of acting user of calling context</param>
        /// <param name="mandator_id">global MandatorId</param>
        /// <param name="ou_ids">GUID array of OU Ids where to select StatsUsers</param>
        /// <param name="includeOnlyOULeafManagers">Allow only LeafManagers to select in my GUIDs and Childs too</param>
        /// <param name="targetGroupIds">optional target group ids</param>
        /// <param name="isAuthorizedForAllTgsContent">authorized for all target groups content </param>
        /// <param name="optionMode">Option Mode for qualifications</param>
        /// <returns> DataTable containing union result of all queried tables as defined in sp_GetUserHistoryForEducationCard </returns>
        public static DataTable GetUserHistoryForEducationCardAdminTargetGroup(int current_user_id, Guid mandator_id, List<Guid> ou_ids, bool includeOnlyOULeafManagers, List<int> targetGroupIds, bool isAuthorizedForAllTgsContent, int optionMode)
        {
            // The admin target-group search is scoped by org units and target groups instead of by
            // a single user. Only the leaf-manager flag and the all-target-groups flag are set
            // beyond the constructor. Qualification mode uses the same OptionMode comparison as
            // the learner path.
            SearchOptions search = new SearchOptions(ou_ids, targetGroupIds, optionMode == (int)OptionMode.Qualification)
            {
                OULeafManagersOnly = includeOnlyOULeafManagers,
                IsAuthorizedForAllTgsContent = isAuthorizedForAllTgsContent
            };

            // As on the learner path, there is no paging and rows are sorted by title, so every
            // matching row is returned and the count is not reported back.
            return GetUserHistoryForEducationCard(current_user_id, mandator_id, search, null, EducationCard.ByTitle);
        }

        /// <summary>
        /// Central query behind every education card view. It turns a SearchOptions into parameters
        /// of sp_GetUserHistoryForEducationCard, runs the procedure and returns its first result
        /// table. When paging is supplied, its TotalRecords is set from the procedure's output
        /// count. search must not be null, since its members are read without a check.
        /// </summary>
        public static DataTable GetUserHistoryForEducationCard(
            int currentUserId,
            Guid mandator_id,
            Veldabex.Core.DTO.Filters.SearchOptions search,
            Paging pagingOptions = null,
            EducationCard sortMode = EducationCard.ByTitle,
            List<int> mandatorEducationCardDisplayTypes = null)
        {
            // The connection is owned here and closed in the finally block, even when the
            // procedure call or the count parsing throws.
            var db = new DbAccess();
            var p = new List<SqlParameter>();

            p.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            p.Add(new SqlParameter("@mandator_id", mandator_id));

            // The free-text GlobalFilter is split into two patterns, with wildcards taken into
            // account. Both patterns are always sent, whatever the split yields.
            var patterns = DbUtil.SplitSeachPattern(search.GlobalFilter, considerWildcards: true);
            p.Add(new SqlParameter("@pattern1", patterns.Item1));
            p.Add(new SqlParameter("@pattern2", patterns.Item2));

            // The user filter is optional: when UserId has no value the parameter is left out, not
            // sent as null.
            if (search.UserId.HasValue)
                p.Add(new SqlParameter("@user_id", search.UserId.Value));

            // The org unit and target group lists are packed by DbUtil.Param, the same helper used
            // for the type list below.
            p.Add(DbUtil.Param("@orgUnit_ids", search.OrgUnits));
            p.Add(DbUtil.Param("@targetGroup_ids", search.TargetGroups));

            // For an int-based enum, GetHashCode returns its numeric value, so option mode and
            // area are sent as integers. Renumbering those enums changes what the procedure
            // receives.
            p.Add(new SqlParameter("@optionMode", search.OptionMode.GetHashCode()));
            p.Add(new SqlParameter("@learnerMode", search.Area.GetHashCode()));

            // The type filter is a list. For ItemType.Unknown with a mandator display-type list,
            // every type in that list is sent. Otherwise exactly one value is sent, and that is
            // Unknown's own number when no list was given. Example: Unknown with a list of two
            // types sends two entries; Test sends only Test's number.
            var types = new List<int>();
            if (search.Types == ItemType.Unknown && mandatorEducationCardDisplayTypes != null)
            {
                types.AddRange(mandatorEducationCardDisplayTypes);
            }
            else
            {
                types.Add(search.Types.GetHashCode());
            }
            p.Add(DbUtil.Param("@typeFilter", types));

            // The status, assignment and certificate filters are added only when they differ from
            // their no-filter value, so an unfiltered search leaves these parameters out of the
            // call.
            if (search.Status != ItemsStatus.NoFilter)
                p.Add(new SqlParameter("@statusFilter", search.Status.GetHashCode()));

            if (search.AssignmentMode != UserItemAssignmentMode.None)
                p.Add(new SqlParameter("@assignmentFilter", search.AssignmentMode.GetHashCode()));

            if (search.Certificate != CertificateFilter.NoFilter)
                p.Add(new SqlParameter("@certificateFilter", search.Certificate.GetHashCode()));

            // child manager check
            p.Add(new SqlParameter("@childManagersOnly", search.OULeafManagersOnly.GetHashCode()));

            // authorized for content check
            p.Add(new SqlParameter("@isAuthorizedForAllTgsContent", search.IsAuthorizedForAllTgsContent.GetHashCode()));

            // The booleans just above use GetHashCode as well, which gives 1 for true and 0 for
            // false. The sort mode is sent as its EducationCard number, such as the value
            // DetermineSortSpec produces, so the procedure's order codes must match that enum's
            // values.
            p.Add(new SqlParameter("@sortOrder", sortMode.GetHashCode()));

            SqlParameter recordsInDbParameter = null;
            // Without paging, a local Paging sized Int32.MaxValue is created only to receive
            // TotalRecords below. No cursor or page-size parameter is sent in that case, and the
            // caller never sees the count.
            if (pagingOptions == null)
            {
                pagingOptions = new Paging(Int32.MaxValue);
            }
            else
            {
                // A Position or PageSize of -1 means not set: the parameter is still added, typed
                // as Int, but no value is assigned. Example: Position 40 and PageSize 20 send 40
                // and 20, while Position -1 sends @cursorPos with no value.
                p.Add(-1 != pagingOptions.Position ? new SqlParameter("@cursorPos", pagingOptions.Position) : new SqlParameter("@cursorPos", SqlDbType.Int));
                p.Add(-1 != pagingOptions.PageSize ? new SqlParameter("@recordsPerPage", pagingOptions.PageSize) : new SqlParameter("@recordsPerPage", SqlDbType.Int));
            }
            // The total count is an InputOutput BigInt parameter added in both branches, so it is
            // always present. Its value means something only after the procedure has run.
            recordsInDbParameter = new SqlParameter("@recordsInDatabase", SqlDbType.BigInt);
            recordsInDbParameter.Direction = ParameterDirection.InputOutput;
            p.Add(recordsInDbParameter);

            try
            {
                // Only the first table of the DataSet is used. The count is read back through its
                // string form with int.Parse, so a count above Int32.MaxValue throws an
                // OverflowException; the finally block still closes the connection.
                DataTable data = db.GetDataSetRows("sp_GetUserHistoryForEducationCard", p).Tables[0];

                // update page info
                pagingOptions.TotalRecords = int.Parse(recordsInDbParameter.Value.ToString());

                return data;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the per-type item counts for one user as the first table of
        /// sp_GetUserHistoryCountForEducationCard. GetEducationCardForGauge reads its "type" and
        /// "itemCount" columns, and the connection is closed even if the call throws.
        /// </summary>
        public static DataTable GetUserHistoryCountForEducationCard(int user_id)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@user_id", user_id));

            try
            {
                return db.GetDataSetRows("sp_GetUserHistoryCountForEducationCard", p).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Adds up one user's per-type counts, including a type only when its include flag is true.
        /// Example: rows Test 3, Theme 5 and Video 2, with includeTest and includeThemes true and
        /// includeVideos false, give 8. No flag exists for questions, QCMs or dialogs, so those
        /// never count.
        /// </summary>
        public static int GetEducationCardForGauge(int user_id, bool includeTest, bool includeThemes, bool includeTrainings, bool includeModules, bool includeDocuments, bool includeVideos)
        {
            DataTable counts = GetUserHistoryCountForEducationCard(user_id);
            int educationCardCount = 0;

            // A null or empty count table yields 0 without looping.
            if (counts != null && counts.Rows.Count > 0)
            {
                foreach (DataRow row in counts.Rows)
                {
                    // GetInt's default of 0 is used for the count. A row with a null type, or a
                    // count of zero or less, is skipped before its type is parsed.
                    int count = CommonHelper.GetInt(row["itemCount"], 0);
                    if (row["type"] != DBNull.Value
                        && count > 0)
                    {
                        // The type is parsed from its text. A parsed type without a case label
                        // falls out of the switch and adds nothing.
                        switch (BOItems.ParseItemType(row["type"].ToString()))
                        {
                            // Question, Qcm and Dialog are listed only so that they add nothing.
                            case ItemType.Question:
                            case ItemType.Qcm:
                            case ItemType.Dialog:
                                break;
                            case ItemType.Test:
                                if (includeTest)
                                    educationCardCount += count;
                                break;
                            case ItemType.Training:
                                if (includeTrainings)
                                    educationCardCount += count;
                                break;
                            case ItemType.Theme:
                                if (includeThemes)
                                    educationCardCount += count;
                                break;
                            case ItemType.Library:
                                if (includeDocuments)
                                    educationCardCount += count;
                                break;
                            case ItemType.Module:
                                if (includeModules)
                                    educationCardCount += count;
                                break;
                            case ItemType.Video:
                                if (includeVideos)
                                    educationCardCount += count;
                                break;
                        }
                    }
                }
            }

            return educationCardCount;
        }

        /// <summary>
        /// Turns one raw history row into a display row in the table for its item type: videos,
        /// themes, tests, trainings (Seminar table), library documents or modules. Each branch
        /// fills the title, assignment, date, version and status columns, collects flag suffixes,
        /// adds them to the title and adds the row to its table. After the switch, the status id,
        /// enabled_status and certificate columns are filled for every branch that did not return.
        /// The tables need the columns the Create*Table methods define.
        /// </summary>
        public static void HandleRow(Mandator mandator, AppUser appUser, DataRow row, DataTable resultDtThemes, DataTable resultDtTests, DataTable resultDtTrainings, DataTable resultDTLibrary, DataTable resultDtModule, DataTable resultVideos)
        {
            DataRow newRow = null;
            // Suffixes are collected in the order expired, archived (trainings only), deleted,
            // supplement, each as " / text". AdditionalTitleForLearnerInformation can then strip
            // the first separator and put the rest in brackets.
            string titleAdditionString = "";
            // Question, Qcm, Dialog and any type without a branch reach the default case and
            // produce no row.
            switch (BOItems.ParseItemType(row["type"].ToString()))
            {
                case ItemType.Video:
                    newRow = resultVideos.NewRow();
                    // enabled_version is true only when the row has a version; supplement rows
                    // switch it off again further down.
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["Video"] = DBNull.Value;
                    newRow["Video"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    // The date column holds the start and end range formatted as text by
                    // DateRangeFormatter.
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");

                    // expired is checked for DBNull first, but deleted and supplement are cast
                    // directly. In video rows those two must therefore be non-null integers, or
                    // the cast throws.
                    if (row["expired"] != DBNull.Value && (int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if ((int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }
                    // GetInt's default turns a status it cannot read into 0, which is then cast to
                    // a ProgressState. Untouched and NotAttempted share one label, Passed and
                    // Failed share the Passed tooltip text, and any other state leaves Status
                    // empty.
                    ProgressState state = (ProgressState)CommonHelper.GetInt(row["status"], 0);
                    switch (state)
                    {
                        case ProgressState.Untouched:
                        case ProgressState.NotAttempted:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;
                        case ProgressState.InProgress:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.InProgress.Tooltip");
                            break;
                        case ProgressState.Passed:
                        // fallthrough
                        case ProgressState.Failed:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.Passed.Tooltip");
                            break;
                    }
                    // complete is shown with two decimals and a percent sign when GetInt reads it
                    // as 0 or more; 75 becomes "75.00%", with the current culture's separator. A
                    // value GetInt cannot read gets the -1 default and shows "--", as does a
                    // negative value.
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Bearbeitungsstand"] = String.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Bearbeitungsstand"] = "--";
                    }
                    // The Video column filled above is the one that gets the suffix. item_version
                    // copies the raw version, DBNull included.
                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "Video");
                    newRow["item_version"] = row["version"];
                    resultVideos.Rows.Add(newRow);
                    break;

                case ItemType.Theme:
                    newRow = resultDtThemes.NewRow();
                    // Themes follow the same steps as videos, writing into LernProgramm and
                    // Bearbeitungsstand. deleted and supplement must again be non-null integers,
                    // since they are cast directly.
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["LernProgramm"] = DBNull.Value;
                    newRow["LernProgramm"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");

                    if (row["expired"] != DBNull.Value && (int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if ((int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }
                    // Same status mapping as for videos: Passed and Failed both get the Passed
                    // tooltip text, and other states leave Status unset.
                    ProgressState status = (ProgressState)CommonHelper.GetInt(row["status"], 0);
                    switch (status)
                    {
                        case ProgressState.Untouched:
                        case ProgressState.NotAttempted:
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle");
                            break;
                        case ProgressState.InProgress:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.InProgress.Tooltip");
                            break;
                        case ProgressState.Passed:
                        // fallthrough
                        case ProgressState.Failed:
                            newRow["Status"] = appUser.ResourceString("AdminTool.AdminEvaluationCurriculum.Status.Passed.Tooltip");
                            break;
                    }
                    // Progress is formatted as in the video branch: 0 or more gives a two-decimal
                    // percentage, otherwise "--".
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Bearbeitungsstand"] = String.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Bearbeitungsstand"] = "--";
                    }
                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "LernProgramm");
                    newRow["item_version"] = row["version"];
                    resultDtThemes.Rows.Add(newRow);
                    break;

                case ItemType.Test:
                    newRow = resultDtTests.NewRow();
                    newRow["Test"] = row["title"].ToString();
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];
                    HandleAssignment(appUser, row, newRow);

                    // Tests record a single date, not a range: the end date when present,
                    // otherwise the start date, otherwise nothing. The DateTime is stored in the
                    // string-typed Datum column.
                    if (row["enddate"] != DBNull.Value)
                        newRow["Datum"] = (DateTime)(row["enddate"]);
                    else if (row["startdate"] != DBNull.Value)
                        newRow["Datum"] = (DateTime)(row["startdate"]);


                    // Here both expired and deleted are checked for DBNull; supplement is still
                    // cast directly.
                    if (row["expired"] != DBNull.Value && (int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    // For supplement rows the single date is replaced by the formatted start and
                    // end range, and version links are switched off.
                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                        if (newRow.Table.Columns.Contains("Datum"))
                        {
                            newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                        }
                    }

                    // With AdminToolEducationCardMode 0, the status comes from passed: non-zero
                    // means passed, 0 means not passed, and null means not processed. Any other
                    // mode labels every test as passed, whatever these columns hold.
                    if (mandator.AdminToolEducationCardMode == 0)
                    {
                        if (row["passed"] != DBNull.Value && (int)row["passed"] != 0)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.PassedTitle");
                        }
                        else if (row["passed"] != DBNull.Value && (int)row["passed"] == 0)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotPassedTitle");
                        }
                        else if (row["passed"] == DBNull.Value)
                        {
                            newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotProcessedTitle");
                        }

                        // A complete value of -1 replaces the passed-based label with the
                        // untouched text written as " (text)", leading space included. complete is
                        // cast to int here, so a non-null value of another type throws.
                        if (row["complete"] != DBNull.Value && (int)row["complete"] == -1)
                        {
                            newRow["Status"] = String.Format(" ({0})", appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedTitle"));
                        }
                    }
                    else
                    {
                        newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.PassedTitle");
                    }
                    // Tests write their progress into Percentage instead of Bearbeitungsstand,
                    // with the same rule: 0 or more gives a percentage, otherwise "--".
                    if (CommonHelper.GetInt(row["complete"], -1) >= 0)
                    {
                        newRow["Percentage"] = String.Format("{0:0.00}", decimal.Parse(row["complete"].ToString())) + "%";
                    }
                    else
                    {
                        newRow["Percentage"] = "--";
                    }
                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "Test");
                    resultDtTests.Rows.Add(newRow);
                    break;

                case ItemType.Training:
                    newRow = resultDtTrainings.NewRow();
                    // Trainings go to the Seminar table. expired and archived are cast without a
                    // DBNull check, so both must be non-null integers here; deleted is checked for
                    // DBNull.
                    HandleAssignment(appUser, row, newRow);
                    newRow["Seminar"] = row["title"].ToString();
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];
                    if ((int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if ((int)row["archived"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ArchivedTitle"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }
                    // The status label comes from a resource key built from statusCode; code 3
                    // reads "AdminTool.Inhalt.Trainings.Status.3". A DBNull statusCode formats as
                    // empty text, giving a key that ends in "Status.".
                    newRow["Status"] = appUser.ResourceString(string.Format("AdminTool.Inhalt.Trainings.Status.{0}", row["statusCode"]));

                    // Supplement trainings replace that status with the participated text, add the
                    // supplement suffix and switch off version links.
                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        newRow["Status"] = string.Format("{0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ParticipatedTitle"));
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }
                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "Seminar");
                    resultDtTrainings.Rows.Add(newRow);
                    break;

                case ItemType.Library:
                    // Library documents use the start date alone as their date, or the formatted
                    // range when the row is a supplement.
                    newRow = resultDTLibrary.NewRow();
                    newRow["Dokument"] = row["title"].ToString();
                    HandleAssignment(appUser, row, newRow);
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];

                    if (row["startdate"] != DBNull.Value)
                        newRow["Datum"] = (DateTime)(row["startdate"]);

                    if (row["expired"] != DBNull.Value && (int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }

                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }

                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                        newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    }
                    // Status starts as the untouched library text and changes to the touched text
                    // only when passed equals 2. Any other passed value, including 1 or null,
                    // stays untouched.
                    newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.UntouchedLibrary");
                    if (row["passed"] != DBNull.Value && (int)row["passed"] == 2)
                    {
                        newRow["Status"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.TouchedLibrary");
                    }

                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "Dokument");
                    resultDTLibrary.Rows.Add(newRow);
                    break;

                case ItemType.Module:
                    //if Module untouched draw no entry in educardstats for learners
                    ProgressState statusModule = (ProgressState)CommonHelper.GetInt(row["status"], 0);
                    // Returning here also skips the tail after the switch, so untouched modules
                    // set no status id or certificate data.
                    if (statusModule == ProgressState.Untouched)
                        return;
                    newRow = resultDtModule.NewRow();
                    HandleAssignment(appUser, row, newRow);
                    newRow["Module"] = row["title"].ToString();
                    newRow["Datum"] = DateRangeFormatter.FormatDateRange(row, "startdate", "enddate");
                    newRow["enabled_version"] = !(row["version"] == DBNull.Value);
                    newRow["item_id"] = row["item_id"];
                    newRow["item_version"] = row["version"];
                    // For modules, expired is cast without a DBNull check, while deleted is
                    // checked.
                    if ((int)row["expired"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Expired"));
                    }
                    if (row["deleted"] != DBNull.Value && (int)row["deleted"] == 1)
                    {
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.DeletedTitle"));
                    }
                    // The module status text comes from ModuleStatusTooltip, which returns an
                    // empty string for states it does not list, such as NotAttempted.
                    newRow["Status"] = ModuleStatusTooltip(appUser, statusModule);

                    // Supplement modules get the participated text instead, overwriting the
                    // tooltip text just set.
                    if ((int)row["supplement"] == 1)
                    {
                        newRow["enabled_version"] = false;
                        newRow["Status"] = string.Format("{0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.ParticipatedTitle"));
                        titleAdditionString += string.Format(" / {0}", appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional"));
                    }
                    AdditionalTitleForLearnerInformation(newRow, titleAdditionString, "Module");
                    resultDtModule.Rows.Add(newRow);
                    break;

                // These cases return instead of breaking, so they never reach the tail below,
                // which would otherwise write through a null newRow.
                case ItemType.Question:
                case ItemType.Qcm:
                case ItemType.Dialog:
                default:
                    return;
            }

            // The tail runs after the row has been added to its table. The writes still land in
            // that table because newRow is the same object. enabled_status ends up true exactly
            // when the raw row has a status_id.
            newRow["status_id"] = row["status_id"];
            newRow["enabled_status"] = false;
            if (row["status_id"] != DBNull.Value)
                newRow["enabled_status"] = true;

            // Every Create*Table schema has a Certificate column. Tables without one skip
            // certificate handling entirely.
            if (newRow.Table.Columns.Contains("Certificate"))
                HandleCertificate(appUser, row, newRow);
        }

        /// <summary>
        /// Fills the Zuweisungen column. Supplement rows always show the supplement text. Otherwise
        /// assigned is parsed as UserItemAssignmentMode flags, and Recommended or Voluntary is
        /// tested before Compulsory. A value with both the Voluntary and the Compulsory bit
        /// therefore shows the direct-assignment text. With none of these bits set, the
        /// not-assigned text remains.
        /// </summary>
        private static void HandleAssignment(AppUser appUser, DataRow row, DataRow newRow)
        {
            if ((int)row["supplement"] == 1)
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.Additional");
                return;
            }

            newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.NotAssigned");

            UserItemAssignmentMode assignments = CommonHelper.ParseEnum<UserItemAssignmentMode>(row["assigned"].ToString(), true);
            if ((assignments & UserItemAssignmentMode.Recommended) != 0 || (assignments & UserItemAssignmentMode.Voluntary) != 0)
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminSelectTargetGroupsForExport.DirectAssigned");
            }
            else if ((assignments & UserItemAssignmentMode.Compulsory) != 0)
            {
                newRow["Zuweisungen"] = appUser.ResourceString("AdminTool.MediaManager.Assigned");
            }
        }

        /// <summary>
        /// Fills the certificate columns. On first use it adds an "enabled" string column to the
        /// target table, changing that table's schema. A certificate counts as received when the
        /// user item certificate id or the external certificate file id is set; Certificate then
        /// holds the external file id for supplement rows and the user item certificate id
        /// otherwise. When neither is set, Certificate stays DBNull. The print text is then "none
        /// assigned", or "not received" when the item itself has an itemCertificate_id.
        /// </summary>
        private static void HandleCertificate(AppUser appUser, DataRow row, DataRow newRow)
        {
            if (!newRow.Table.Columns.Contains("enabled"))
                newRow.Table.Columns.Add("enabled", typeof(string));

            // enabled holds the strings "false" and "true", not booleans; each branch below sets
            // it to "true".
            newRow["enabled"] = "false";
            if (row["userItemCertificate_id"] != DBNull.Value ||
                row["externalCertificateFile_id"] != DBNull.Value)
            {
                newRow["enabled"] = "true";
                newRow["Certificate"] = ((int)row["supplement"] == 1) ? row["externalCertificateFile_id"] : row["userItemCertificate_id"];
                newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.Received");
            }
            else
            {
                newRow["enabled"] = "true";
                newRow["Certificate"] = DBNull.Value;
                newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.NoneAssigned");

                if (row["itemCertificate_id"] != DBNull.Value)
                {
                    newRow["enabled"] = "true";
                    newRow["Certificate"] = DBNull.Value;
                    newRow["CertificatePrintText"] = appUser.ResourceString("AdminTool.Stats.EducationCard.User.List.CertificateFilter.NotReceived");
                }
            }
        }

        /// <summary>
        /// Creates the empty theme table that HandleRow fills in its Theme branch. Column names are
        /// fixed and must match the names written there. item_version is int, item_id is Guid,
        /// enabled_version and enabled_status are bool, and every other column is string, so dates
        /// and percentages are stored as text.
        /// </summary>
        public static DataTable CreateThemesTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "LernProgramm";
            string columnCaption2 = "Status";
            string columnCaption3 = "Bearbeitungsstand";
            string columnCaption4 = "Datum";
            string columnCaption5 = "Zuweisungen";
            string columnCaption6 = "Certificate";
            string columnCaption7 = "CertificatePrintText";
            string columnCaption8 = "item_version";
            string columnCaption9 = "item_id";
            string columnCaption10 = "enabled_version";
            string columnCaption11 = "enabled_status";
            string columnCaption12 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(string));
            newTable.Columns.Add(columnCaption8, typeof(int));
            newTable.Columns.Add(columnCaption9, typeof(Guid));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(bool));
            newTable.Columns.Add(columnCaption12, typeof(string));

            // Without localization, each column's Caption stays equal to its name, which is
            // DataColumn's default. Certificate and CertificatePrintText share one caption through
            // the chained assignment. item_id, the two enabled flags and status_id never get a
            // localized caption.
            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Themestitle");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestStatusTitle");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.ThemesStatus");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.ThemesDateTitle");
                newTable.Columns[columnCaption5].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption6].Caption = newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption8].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Test table: the same layout as the theme table, but the progress column is named
        /// Percentage to match HandleRow's Test branch.
        /// </summary>
        public static DataTable CreateTestTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "Test";
            string columnCaption2 = "Status";
            string columnCaption3 = "Percentage";
            string columnCaption4 = "Datum";
            string columnCaption5 = "Zuweisungen";
            string columnCaption6 = "Certificate";
            string columnCaption7 = "CertificatePrintText";
            string columnCaption8 = "item_version";
            string columnCaption9 = "item_id";
            string columnCaption10 = "enabled_version";
            string columnCaption11 = "enabled_status";
            string columnCaption12 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(string));
            newTable.Columns.Add(columnCaption8, typeof(int));
            newTable.Columns.Add(columnCaption9, typeof(Guid));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(bool));
            newTable.Columns.Add(columnCaption12, typeof(string));

            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestTitle");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestStatusTitle");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminTool.General.Caption.Percentage");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TestDateTitle");
                newTable.Columns[columnCaption5].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption6].Caption = newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption8].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Training table, filled by HandleRow's Training branch under the title column Seminar. It
        /// has no progress column, so it has eleven columns instead of twelve.
        /// </summary>
        public static DataTable CreateSeminarTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "Seminar";
            string columnCaption2 = "Status";
            string columnCaption3 = "Datum";
            string columnCaption4 = "Zuweisungen";
            string columnCaption5 = "Certificate";
            string columnCaption6 = "CertificatePrintText";
            string columnCaption7 = "item_version";
            string columnCaption8 = "item_id";
            string columnCaption9 = "enabled_version";
            string columnCaption10 = "enabled_status";
            string columnCaption11 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(int));
            newTable.Columns.Add(columnCaption8, typeof(Guid));
            newTable.Columns.Add(columnCaption9, typeof(bool));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(string));

            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingTitle");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingStatusTitle");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.TrainingDateTitle");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption5].Caption = newTable.Columns[columnCaption6].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Library table for HandleRow's Library branch, with Dokument as the title column and no
        /// progress column.
        /// </summary>
        public static DataTable CreateLibraryTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "Dokument";
            string columnCaption2 = "Status";
            string columnCaption3 = "Datum";
            string columnCaption4 = "Zuweisungen";
            string columnCaption5 = "Certificate";
            string columnCaption6 = "CertificatePrintText";
            string columnCaption7 = "item_version";
            string columnCaption8 = "item_id";
            string columnCaption9 = "enabled_version";
            string columnCaption10 = "enabled_status";
            string columnCaption11 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(int));
            newTable.Columns.Add(columnCaption8, typeof(Guid));
            newTable.Columns.Add(columnCaption9, typeof(bool));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(string));

            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryTitle");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryStatusTitle");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.LibraryDateTitle");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption5].Caption = newTable.Columns[columnCaption6].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Video table: the same twelve-column layout as the theme table, with Video as the title
        /// column and Bearbeitungsstand for progress.
        /// </summary>
        public static DataTable CreateVideoTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "Video";
            string columnCaption2 = "Status";
            string columnCaption3 = "Bearbeitungsstand";
            string columnCaption4 = "Datum";
            string columnCaption5 = "Zuweisungen";
            string columnCaption6 = "Certificate";
            string columnCaption7 = "CertificatePrintText";
            string columnCaption8 = "item_version";
            string columnCaption9 = "item_id";
            string columnCaption10 = "enabled_version";
            string columnCaption11 = "enabled_status";
            string columnCaption12 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(string));
            newTable.Columns.Add(columnCaption8, typeof(int));
            newTable.Columns.Add(columnCaption9, typeof(Guid));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(bool));
            newTable.Columns.Add(columnCaption12, typeof(string));

            // The status and date captions come from the general AdminTool caption keys, not from
            // the export-specific keys the theme table uses.
            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Videostitle");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminTool.General.Caption.Status");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.VideosStatus");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminTool.General.Caption.Date");
                newTable.Columns[columnCaption5].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption6].Caption = newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption8].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Module table for HandleRow's Module branch: Module is the title column and there is no
        /// progress column.
        /// </summary>
        public static DataTable CreateModuleTable(AppUser appUser, bool useColumnLocalization)
        {
            DataTable newTable = new DataTable();
            string columnCaption1 = "Module";
            string columnCaption2 = "Status";
            string columnCaption3 = "Datum";
            string columnCaption4 = "Zuweisungen";
            string columnCaption5 = "Certificate";
            string columnCaption6 = "CertificatePrintText";
            string columnCaption7 = "item_version";
            string columnCaption8 = "item_id";
            string columnCaption9 = "enabled_version";
            string columnCaption10 = "enabled_status";
            string columnCaption11 = Columns.StatusId;

            newTable.Columns.Add(columnCaption1, typeof(string));
            newTable.Columns.Add(columnCaption2, typeof(string));
            newTable.Columns.Add(columnCaption3, typeof(string));
            newTable.Columns.Add(columnCaption4, typeof(string));
            newTable.Columns.Add(columnCaption5, typeof(string));
            newTable.Columns.Add(columnCaption6, typeof(string));
            newTable.Columns.Add(columnCaption7, typeof(int));
            newTable.Columns.Add(columnCaption8, typeof(Guid));
            newTable.Columns.Add(columnCaption9, typeof(bool));
            newTable.Columns.Add(columnCaption10, typeof(bool));
            newTable.Columns.Add(columnCaption11, typeof(string));

            if (useColumnLocalization)
            {
                newTable.Columns[columnCaption1].Caption = appUser.ResourceString("colHeaderModule");
                newTable.Columns[columnCaption2].Caption = appUser.ResourceString("AdminTool.General.Caption.Status");
                newTable.Columns[columnCaption3].Caption = appUser.ResourceString("AdminTool.General.Caption.Date");
                newTable.Columns[columnCaption4].Caption = appUser.ResourceString("AdminSelectTargetGroupsForExport.Assignement");
                newTable.Columns[columnCaption5].Caption = newTable.Columns[columnCaption6].Caption = appUser.ResourceString("AdminTool.General.Caption.Certificate");
                newTable.Columns[columnCaption7].Caption = appUser.ResourceString("AdminTool.Stats.LearningStatus.TargetGroups.Header.Version");
            }

            return newTable;
        }

        /// <summary>
        /// Maps a module progress state to its learner-desktop tooltip text. Untouched, InProgress,
        /// Passed and Failed have entries; any other state, such as NotAttempted, returns an empty
        /// string.
        /// </summary>
        private static string ModuleStatusTooltip(AppUser appUser, ProgressState status)
        {
            switch (status)
            {
                case ProgressState.Untouched:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Untouched.Tooltip");
                case ProgressState.InProgress:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.InProgress.Tooltip");
                case ProgressState.Passed:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Passed.Tooltip");
                case ProgressState.Failed:
                    return appUser.ResourceString("LearnerDesktop.ToggleControl.Status.Module.Failed.Tooltip");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the first table of sp_GetEducationCardValidationTargetGroupList for a user and a
        /// status id. Like the wrappers below, it closes the connection in finally even when the
        /// call throws.
        /// </summary>
        public static DataTable GetValidationTargetGroupList(int userId, Guid statusId)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@user_id", userId));
            p.Add(new SqlParameter("@status_id", statusId));
            try
            {
                return db.GetDataSetRows("sp_GetEducationCardValidationTargetGroupList", p).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }
        /// <summary>
        /// Same pattern, reading the validation module list for an item and a status id.
        /// </summary>
        public static DataTable GetValidationModuleList(Guid itemId, Guid statusId)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@item_id", itemId));
            p.Add(new SqlParameter("@status_id", statusId));
            try
            {
                return db.GetDataSetRows("sp_GetEducationCardValidationModuleList", p).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }
        /// <summary>
        /// Same pattern, reading the validation qualification list for an item and a status id.
        /// </summary>
        public static DataTable GetValidationQualificationList(Guid itemId, Guid statusId)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@item_id", itemId));
            p.Add(new SqlParameter("@status_id", statusId));
            try
            {
                return db.GetDataSetRows("sp_GetEducationCardValidationQualificationList", p).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Passes user, item and status id together to sp_GetEducationCardValidationData and
        /// returns only its first result table.
        /// </summary>
        public static DataTable GetValidationData(int userId, Guid itemId, Guid statusId)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@user_id", userId));
            p.Add(new SqlParameter("@item_id", itemId));
            p.Add(new SqlParameter("@status_Id", statusId));
            try
            {
                return db.GetDataSetRows("sp_GetEducationCardValidationData", p).Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Fetches the details row of one item for a user and a status history entry. The row is
        /// returned only when the procedure yields exactly one table holding exactly one row. An
        /// empty result, several tables or several rows all give null.
        /// </summary>
        public static DataRow GetItemInfoDetails(int userId, Guid itemId, Guid statusHistoryId)
        {
            var db = new DbAccess();
            var p = new List<SqlParameter>();
            p.Add(new SqlParameter("@user_id", userId));
            p.Add(new SqlParameter("@item_id", itemId));
            p.Add(new SqlParameter("@statushistory_id", statusHistoryId));
            try
            {
                // The returned DataRow stays attached to its DataTable, so it can still be read
                // after the connection is closed in finally.
                DataSet result = db.GetDataSetRows("sp_GetItemInfoEducationCard", p);
                if (result != null && result.Tables.Count == 1 && result.Tables[0].Rows.Count == 1)
                    return result.Tables[0].Rows[0];
            }
            finally
            {
                db.CloseConnection();
            }

            return null;
        }
    }
}
