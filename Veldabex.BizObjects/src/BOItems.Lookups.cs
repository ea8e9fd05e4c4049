/*
 * Part of the BOItems class, holding item lookups and checks that each run one stored procedure
 * and turn its result into a simple value, dictionary or Result. Most methods are static and build
 * SqlParameter lists for DbAccess; others pass anonymous objects to Dapper over a fresh
 * SqlConnection. Nested helpers hold column-name and filter strings, and ItemOwner turns a user
 * row into a display string. Shared state is limited to the static logger and the lazily built
 * list of scoreable item types; no method depends on another having run first.
 */
#region

using Dapper;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using WELRODOR.Utils;
using DateFormatting = WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.ViewModel;

#endregion

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// Used by ClearCalendarYearlyNotificationDates to record failed procedure calls together
        /// with the exception.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof (BOItems));

        /// <summary>
        /// Built once on first access from SelectItemTypes(true, null, null), and every row id must parse as an
        /// ItemType, ignoring case. If the factory throws, Lazy caches the exception and rethrows
        /// it on every later access.
        /// </summary>
        private static readonly Lazy<List<ItemType>> _scoreableItemTypes =
            new Lazy<List<ItemType>>(
                () =>
                    (SelectItemTypes(true, null, null).AsEnumerable()
                        .Select(row => CommonHelper.ParseEnum<ItemType>(row["id"].ToString(), true))).ToList());

        /// <summary>
        /// Asks sp_UserAuthorizedForItem whether the user may open the item, sending both enums as
        /// their int values, and reads only the isAuthorized column of the first returned row.
        /// </summary>
        public static bool CanUserAccessItem(Guid mandatorId, int userId, Guid itemId, ItemType itemType,
            bool multiMandatorMode, ViewModelType viewModelType)
        {
            // Starts false so that an empty result set denies access.
            var exists = false;
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier)
                {
                    Value = itemId
                },
                new SqlParameter("@itemType_id", SqlDbType.Int)
                {
                    Value = (int) itemType
                },
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                {
                    Value = mandatorId
                },
                new SqlParameter("@user_id", SqlDbType.Int)
                {
                    Value = userId
                },
                new SqlParameter("@multiMandator", SqlDbType.Bit)
                {
                    Value = multiMandatorMode
                },
                new SqlParameter("@viewModelType", SqlDbType.Int)
                {
                    Value = (int) viewModelType
                }
            };

            // The nested usings dispose the reader before the DbAccess, including when an
            // exception leaves the block.
            using (var dbAccess = new DbAccess())
            using (SqlDataReader reader = dbAccess.GetDataRows("sp_UserAuthorizedForItem", parameters))
            {
                // Only the first row counts; any further rows are ignored, and a value GetBool
                // cannot read falls back to false.
                if (reader.Read())
                {
                    exists = CommonHelper.GetBool(reader["isAuthorized"], false);
                }
            }

            return exists;
        }

        /// <summary>
        /// Dapper maps the anonymous object's property names to the procedure parameters, so a null
        /// version is sent as a database null; the result is the first column of the first row, or
        /// null when no row comes back.
        /// </summary>
        public static string GetItemLearningObjectives(Guid item_id, int? version = null)
        {
            var p = new DynamicParameters();
            p.AddDynamicParams(new {item_id, version});

            using (var conn = new SqlConnection(Database.SqlConnString))
            {
                conn.Open();
                return conn.Query<string>("sp_GetItemLearningObjectives", p, commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns item ids mapped to titles from the first table of sp_GetItemsForTgs, or null
        /// when no data set or table comes back; an empty table gives an empty dictionary.
        /// </summary>
        public static Dictionary<Guid, string> GetItemsForTgs(List<Guid> orgUnitIds, bool isOuAvailable,
            List<int> targetGroupIds, bool isAuthorizedForAllTgsContent, ItemType itemType)
        {
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>();

            // With ItemType.Unknown no @itemType parameter is sent, so the procedure's own default
            // applies.
            if (itemType != ItemType.Unknown)
            {
                // With ItemType.Unknown no @itemType parameter is added, so the procedure's own
                // default applies.
                parameters.Add(new SqlParameter("@itemType", itemType));
            }

            if (targetGroupIds != null)
            {
                // Changes the caller's list in place: for example [3, 0, -1, 7] is left as [3, 7]
                // after this call, and the caller sees that change.
                targetGroupIds.RemoveAll(i => i <= 0);
            }

            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
            parameters.Add(new SqlParameter("@isOUAvailable", SqlDbType.Bit)
            {
                Value = isOuAvailable
            });

            try
            {
                // The query runs on this DbAccess, which the using disposes; the dbAccess created
                // at the top of the method is only closed in the finally.
                using (var connection = new DbAccess())
                {
                    DataSet dataSet = connection.GetDataSetRows("sp_GetItemsForTgs", parameters);

                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        // ToDictionary throws ArgumentException if the procedure returns the same
                        // id twice.
                        return dataSet.Tables[0].AsEnumerable().ToDictionary(
                            row => row.GetColumnValue<Guid>("id"),
                            row => row.GetColumnValue<string>("title")
                        );
                    }
                }
            }
            finally
            {
                // Runs whether the query succeeds or throws; there is no catch, so any exception
                // still reaches the caller.
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Same pattern as GetItemsForTgs for one mandator: id to title from the first table, null
        /// when no table is returned.
        /// </summary>
        public static Dictionary<Guid, string> GetTrainingTitlesWithFeedback(Guid mandatorId)
        {
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                {
                    Value = mandatorId
                }
            };

            try
            {
                using (var connection = new DbAccess())
                {
                    DataSet dataSet = connection.GetDataSetRows("sp_GetTrainingTitlesWithFeedback", parameters);

                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        return dataSet.Tables[0].AsEnumerable().ToDictionary(
                            row => row.GetColumnValue<Guid>("id"),
                            row => row.GetColumnValue<string>("title")
                        );
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Like GetTrainingTitlesWithFeedback, but restricted by the optional date bounds and with
        /// each title followed by the event's formatted start-to-end range in parentheses.
        /// </summary>
        public static Dictionary<Guid, string> GetTrainingEventsWithFeedback(Guid mandatorId, DateTime? from = null,
            DateTime? to = null)
        {
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                {
                    Value = mandatorId
                },
                new SqlParameter("@from", SqlDbType.DateTime)
                {
                    Value = from
                },
                new SqlParameter("@to", SqlDbType.DateTime)
                {
                    Value = to
                }
            };

            try
            {
                using (var connection = new DbAccess())
                {
                    DataSet dataSet = connection.GetDataSetRows("sp_GetTrainingEventsWithFeedback", parameters);

                    if (dataSet != null && dataSet.Tables.Count > 0)
                    {
                        // A title "T" becomes "T (" plus the FormatDateRange output for startDate
                        // and endDate plus ")"; a repeated id throws as in the other lookups.
                        return dataSet.Tables[0].AsEnumerable().ToDictionary(
                            row => row.GetColumnValue<Guid>("id"),
                            row => row.GetColumnValue<string>("title") + " (" +
                                   DateFormatting.DateRangeFormatter.FormatDateRange(
                                       row.GetColumnValue<DateTime>("startDate"),
                                       row.GetColumnValue<DateTime>("endDate")) + ")"
                        );
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Column names used to read item rows; static readonly rather than const, so other
        /// assemblies read the values at run time instead of copying them in at compile time.
        /// </summary>
        public static class Columns
        {
            public static readonly string Id = "id";
            public static readonly string MandatorId = "mandator_id";
            public static readonly string ItemTypeId = "itemType_id";

            public static readonly string Title = "title";

            public static readonly string TitleForLearnersAdmin = "titleForLearnersAdmin";

            public static readonly string TitleForLearners = "titleForLearners";

            public static readonly string CreatedBy = "createdBy";

            public static readonly string CreatedDate = "created";

            public static readonly string Deleted = "deleted";

            public static readonly string ModifiedBy = "modifiedBy";

            public static readonly string ModifiedDate = "modified";

            public static readonly string OwnerId = "owner_id";

            public static readonly string RightGlobal = "right_global";

            public static readonly string Tag = "tag";

            public static readonly string IsInfoLinkGenerated = "isInfoLinkGenerated";

            public static readonly string IsLinkGenerated = "isLinkGenerated";

            public static readonly string IsRateable = "isRateable";

            public static readonly string AvailableForEduCatalog = "isAvailableForEduCatalog";

            public static readonly string IsRestrictedByTargetGroup = "isRestrictedByTargetGroup";

            public static readonly string Costs = "costs";

            public static readonly string CancellationPolicy = "cancellationPolicy";

            public static readonly string Requirements = "requirements";

            public static readonly string ContactId = "contact_id";

            public static readonly string IsPermissionRequired = "isPermissionRequired";

            public static readonly string MaximumParticipants = "maximumParticipants";

            public static readonly string MaximumParticipantsInt = "maximumParticipantsInt";

            public static readonly string BookedParticipants = "bookedParticipants";

            public static readonly string OpenRequests = "openRequests";

            public static readonly string MyOpenRequests = "myOpenRequests";

            public static readonly string ShowRatingFromOthers = "showRatingFromOthers";

            public static readonly string EducationTime = "educationTime";

            public static readonly string ItemIdFK = "item_id";

            public static readonly string StatusId = "status_id";

            public static readonly string StatusTimestamp = "statusTimestamp";

            public static readonly string CurrentUserOuPermission = "currentUserOuPermission";

            public static readonly string FirstReminderVariantTemplateId = "firstReminderVariantTemplate_id";

            public static readonly string SecondReminderVariantTemplateId = "secondReminderVariantTemplate_id";

            public static readonly string ExpirationReminderVariantTemplateId = "expirationReminderVariantTemplate_id";

            public static readonly string CertificationType = "certificationType";
        }

        /// <summary>
        /// The two string values accepted for filtering items by participant limit.
        /// </summary>
        public static class ItemParticipantsFilter
        {
            public static readonly string Unlimited = "unlimited";

            public static readonly string Limited = "limited";
        }

        /// <summary>
        /// Owner details taken from one user row; every string field starts empty so ToString can
        /// test for presence without null checks.
        /// </summary>
        [Serializable]
        public sealed class ItemOwner
        {
            private int _userId;
            private bool _deleted;
            private string _firstname = string.Empty;
            private string _lastname = string.Empty;
            private string _username = string.Empty;

            /// <summary>
            /// A null row leaves every field at its default, with user id 0.
            /// </summary>
            public ItemOwner(DataRow row)
            {
                if (row != null)
                {
                    FillUserData(row);
                }
            }

            /// <summary>
            /// An id of zero or below makes no database call and keeps the defaults; a positive id
            /// is stored before FillUserData runs, so the row's intUserCn cannot replace it.
            /// </summary>
            public ItemOwner(int userId = 0)
            {
                if (userId > 0)
                {
                    _userId = userId;
                    FillUserData(BOUser.Select(userId));
                }
            }

            /// <summary>
            /// Each column is read only if the table has it and the value is not DBNull; a missing
            /// column leaves the field as it was.
            /// </summary>
            private void FillUserData(DataRow row)
            {
                if (row != null)
                {
                    // intUserCn is taken only when no id came from the constructor.
                    if (_userId == 0)
                    {
                        if (row.Table.Columns.Contains("intUserCn") && (row["intUserCn"] != DBNull.Value))
                        {
                            _userId = (int) row["intUserCn"];
                        }
                    }

                    if (row.Table.Columns.Contains("Nachname") && (row["Nachname"] != DBNull.Value))
                    {
                        _lastname = row["Nachname"].ToString();
                    }

                    if (row.Table.Columns.Contains("Vorname") && (row["Vorname"] != DBNull.Value))
                    {
                        _firstname = row["Vorname"].ToString();
                    }

                    if (row.Table.Columns.Contains("descUserCn") && (row["descUserCn"] != DBNull.Value))
                    {
                        _username = row["descUserCn"].ToString();
                    }

                    if (row.Table.Columns.Contains("deleted") && (row["deleted"] != DBNull.Value))
                    {
                        // Any non-null value in the deleted column sets the flag; the value itself
                        // is not inspected.
                        _deleted = true;
                    }
                }
            }

            /// <summary>
            /// Each access builds a new instance, so callers never share one mutable object.
            /// </summary>
            public static ItemOwner EmptyData
            {
                get { return new ItemOwner(); }
            }

            /// <summary>
            /// Builds "Last, First (username); unit titles", for example last name "X", first name
            /// "Y", username "z" and units "A" and "B" give "X, Y (z); A, B"; user must not be
            /// null.
            /// </summary>
            public string ToString(AppUser user)
            {
                var result = string.Empty;

                if (_deleted)
                {
                    // For a deleted owner the viewing user's AnonymisedUserName replaces all name
                    // parts.
                    result = user.AnonymisedUserName();
                }
                else
                {
                    if (!_lastname.Equals(string.Empty))
                    {
                        result = _lastname;
                    }

                    if (!_firstname.Equals(string.Empty))
                    {
                        // The comma appears only when a last name came first; a first name alone
                        // stands without a separator.
                        if (!result.Equals(string.Empty))
                        {
                            result += ", ";
                        }

                        result += _firstname;
                    }

                    if (!_username.Equals(string.Empty))
                    {
                        // With no names present the result starts with a space, as in " (z)".
                        result += string.Format(" ({0})", _username);
                    }
                }

                // The org-unit titles depend on the viewing user and on whether that user has
                // ReportFunctions.
                var visibleOrgUnitsTitles = new BOUsersOrganisations().GetUserVisibleOrgUnitsTitles(_userId,
                    user.UserId, user.HasFunction(Function.ReportFunctions));

                // Units are appended even for deleted owners; with no visible units the string
                // ends in "; ".
                result = result + "; " + string.Join(", ", visibleOrgUnitsTitles);

                return result;
            }
        }

        /// <summary>
        /// Passes a null user id through to the two-argument overload.
        /// </summary>
        public Result ClearCalendarYearlyNotificationDates(Guid item_id)
        {
            return ClearCalendarYearlyNotificationDates(item_id, null);
        }

        /// <summary>
        /// Runs the procedure through Dapper and turns a failed execution into a failed Result
        /// instead of an exception; a failure in Open happens outside the try and does throw.
        /// </summary>
        public Result ClearCalendarYearlyNotificationDates(Guid item_id, int? user_id)
        {
            string storedProc = "sp_ClearCalendarYearlyNotificationDates";
            var p = new {item_id, user_id};
            using (IDbConnection connection = new SqlConnection(Database.SqlConnString))
            {
                connection.Open();
                try
                {
                    connection.Execute( storedProc, p, commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure);
                }
                catch (Exception ex)
                {
                    // The parameters are serialised as JSON so that the log and the returned
                    // message show the item and user ids involved.
                    var message = $"Failed call to '{storedProc}' with params {JsonConvert.SerializeObject(p)}";
                    log.Error(message, ex);
                    return Result.Fail(message);
                }
            }

            return Result.Ok();
        }

        /// <summary>
        /// Reads status from the first row of the first table, taking 0 from GetInt when the value
        /// cannot be read, and returns ProgressState.None when the procedure yields no table or no
        /// rows.
        /// </summary>
        public static ProgressState GetUserItemStatus(Guid item_id, int user_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", item_id),
                new SqlParameter("@user_id", user_id)
            };

            using (var dbAccess = new DbAccess())
            {
                DataSet info = dbAccess.GetDataSetRows("sp_GetUserItemStatus", parameters);

                if (info != null && info.Tables.Count > 0 && info.Tables[0].Rows.Count > 0)
                {
                    return (ProgressState)CommonHelper.GetInt(info.Tables[0].Rows[0]["status"], 0);
                }
            }

            return ProgressState.None;
        }
    } // End of class BOItems
}
