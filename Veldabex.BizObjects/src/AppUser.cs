using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A signed-in user with the mandator, the language and the functions granted by the user's roles.
    /// </summary>
    public class AppUser : IAppUser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AppUser));

        private static readonly ConcurrentDictionary<int, AppUser> _cache = new ConcurrentDictionary<int, AppUser>();

        private const string LogonSeparator = "\\";

        private readonly HashSet<Function> _functions;

        private readonly HashSet<Guid> _organisationUnits;

        public enum UserStatus
        {
            active = 0,
            inactive = 1,
            locked = 2,
            resign = 3,
            unknown = 4
        }

        /// <summary>
        /// Builds a user from the user row of sp_GetAppUser (user_id, mandator_id, language_id,
        /// login, firstname, lastname, title, gender, status), the functions the user's roles grant
        /// and the organisation units the user belongs to.
        /// </summary>
        internal AppUser(DataRow userRow, Mandator mandator, IEnumerable<Function> functions, IEnumerable<Guid> organisationUnits = null)
        {
            UserId = (int)userRow["user_id"];
            MandantId = CommonHelper.GetGuid(userRow["mandator_id"]);
            Mandator = mandator;
            LanguageId = CommonHelper.GetInt(userRow["language_id"], mandator.DefaultLanguageId);
            UserName = userRow["login"].ToString();
            Surname = userRow["firstname"].ToString();
            Lastname = userRow["lastname"].ToString();
            Title = userRow["title"].ToString();
            UserSex = (Gender)CommonHelper.GetInt(userRow["gender"], (int)Gender.Undefined);
            Status = (UserStatus)CommonHelper.GetInt(userRow["status"], (int)UserStatus.unknown);
            _functions = new HashSet<Function>(functions);
            _organisationUnits = new HashSet<Guid>(organisationUnits ?? Enumerable.Empty<Guid>());
        }

        public int UserId { get; }

        public Guid MandantId { get; }

        public Mandator Mandator { get; }

        public int LanguageId { get; }

        public VeldabexSettings VeldabexSettings => Mandator.VeldabexSettings;

        /// <summary>The login within the mandator.</summary>
        public string UserName { get; }

        /// <summary>The login, as the user table's column descUserCn holds it.</summary>
        public string DescUserCn => UserName;

        /// <summary>The login qualified by the mandator's name, as <see cref="Get(string, bool)"/> takes it.</summary>
        public string LogonName => Mandator.Name + LogonSeparator + UserName;

        /// <summary>
        /// The culture of the user's language; language ids are Windows locale ids (1031 German).
        /// An id that names no culture gives the invariant culture.
        /// </summary>
        public CultureInfo CultureInfo
        {
            get
            {
                try
                {
                    return CultureInfo.GetCultureInfo(LanguageId);
                }
                catch (ArgumentException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        /// <summary>
        /// A date in the user's long date format without the weekday ("14. Dezember 2026"), with
        /// the short time where asked.
        /// </summary>
        public string GetDateTimeNoWeekLongString(DateTime value, bool withTime)
        {
            var format = CultureInfo.DateTimeFormat;
            string pattern = format.LongDatePattern.Replace("dddd", string.Empty).Trim(' ', ',');
            return value.ToString(withTime ? pattern + " " + format.ShortTimePattern : pattern, CultureInfo);
        }

        public IReadOnlyCollection<Guid> OrganisationUnits => _organisationUnits;

        /// <summary>The first name.</summary>
        public string Surname { get; }

        public string Lastname { get; }

        public string Title { get; }

        public string FullName => (Surname + " " + Lastname).Trim();

        public string Name => FullName;

        /// <summary>The user's mail address; null where the user has none.</summary>
        public string Email => BOUser.SelectByID(UserId)?["email"] as string;

        /// <summary>
        /// The id of the user's account in the mandator's virtual classroom; empty when it has none.
        /// </summary>
        public string VirtualClassroomId => VirtualClassRoom.VirtualClassRoomAPIFactory.CreateAPI(Mandator, this)?.GetUserID(UserName, Mandator.Name) ?? string.Empty;

        public Gender UserSex { get; }

        public UserStatus Status { get; }

        public bool HasFunction(Function function)
        {
            return _functions.Contains(function);
        }

        /// <summary>The functions the user's roles grant.</summary>
        internal IReadOnlyCollection<Function> Functions => _functions;

        public string ResourceString(string key)
        {
            return Mandator.ResourceString(key, LanguageId);
        }

        /// <summary>
        /// A label's text followed by a colon, as before a value.
        /// </summary>
        public string ResourceStringWithSeparator(string key)
        {
            return ResourceString(key) + ":";
        }

        /// <summary>
        /// A resource text with the arguments put in, formatted in the user's culture.
        /// </summary>
        public string ResourceStringFormat(string key, params object[] args)
        {
            return string.Format(CultureInfo, ResourceString(key), args);
        }

        /// <summary>
        /// A date column of a row as the user's culture writes date and time; empty where the
        /// column holds no date.
        /// </summary>
        public string GetDateTimeString(DataRow row, string column)
        {
            DateTime? value = CommonHelper.GetDate(row, column);
            return value.HasValue ? value.Value.ToString("g", CultureInfo) : string.Empty;
        }

        /// <summary>
        /// A date (and time) as the user's culture writes it; null where the text is empty or no date.
        /// </summary>
        public DateTime? ParseDateTimeString(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo, DateTimeStyles.None, out result) ? result : (DateTime?)null;
        }

        /// <summary>
        /// A date as the user's culture writes it, with the time where asked; empty where there is none.
        /// </summary>
        public string GetDateTimeString(DateTime? value, bool withTime)
        {
            return value.HasValue ? value.Value.ToString(withTime ? "g" : "d", CultureInfo) : string.Empty;
        }

        /// <summary>
        /// The name shown in place of a user whose personal data has been removed, in this user's
        /// language.
        /// </summary>
        public string AnonymisedUserName()
        {
            return ResourceString("General.AnonymisedUserName");
        }

        /// <summary>
        /// The value of one of this user's yes/no attributes; false where the user does not have it.
        /// </summary>
        public bool GetValueFromAttribute(UserAttributes attribute)
        {
            using (var db = new DbAccess())
            {
                return CommonHelper.GetBool(db.ExecuteScalar("sp_GetUserAttributeValue", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", UserId),
                    new SqlParameter("@attribute", attribute.ToString())
                }), false);
            }
        }

        /// <summary>
        /// Writes an entry of the action log and returns its id.
        /// </summary>
        public Guid LogAction(EnumAction action, string description, int duration = 0, Guid? objPK = null, Guid? objPK2 = null, int? affectedUserId = null, int? dailyLogId = null)
        {
            return LogAction(MandantId, UserId, action, description, duration, objPK, objPK2, affectedUserId, dailyLogId);
        }

        /// <summary>
        /// Writes an entry of the action log for a user of a mandator and returns its id.
        /// </summary>
        public static Guid LogAction(Guid mandatorId, int userId, EnumAction action, string description, int duration = 0, Guid? objPK = null, Guid? objPK2 = null, int? affectedUserId = null, int? dailyLogId = null)
        {
            var parms = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@user_id", userId),
                new SqlParameter("@action_id", (int)action),
                new SqlParameter("@description", description ?? string.Empty),
                new SqlParameter("@duration", duration),
                new SqlParameter("@obj_pk", (object)objPK ?? DBNull.Value),
                new SqlParameter("@obj_pk2", (object)objPK2 ?? DBNull.Value),
                new SqlParameter("@affected_user_id", (object)affectedUserId ?? DBNull.Value),
                new SqlParameter("@daily_log_id", (object)dailyLogId ?? DBNull.Value),
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output }
            };
            DbAccess db = new DbAccess();
            try
            {
                int res = db.Execute("sp_InsertActionLog", parms);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error writing the action log", "sp_InsertActionLog", res);
                return CommonHelper.GetGuid(parms.Last().Value);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Loads a user with its mandator, functions and organisation units (the third table of
        /// sp_GetAppUser); with fromCache a user loaded before is returned again.
        /// </summary>
        public static AppUser Get(int userId, bool fromCache = true)
        {
            AppUser user;
            if (fromCache && _cache.TryGetValue(userId, out user))
            {
                return user;
            }
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetAppUser", new List<SqlParameter> { new SqlParameter("@user_id", userId) });
                if (res != (int)DbAccess.ReturnCode.Success || ds.Tables[0].Rows.Count == 0)
                    throw new DatabaseException("Error reading user " + userId, "sp_GetAppUser", res);
            }
            finally
            {
                db.CloseConnection();
            }
            var row = ds.Tables[0].Rows[0];
            var functions = ds.Tables[1].Rows.Cast<DataRow>()
                .Select(r => CommonHelper.ParseEnum(r["fun_shortcut"], (Function)(-1), false))
                .Where(f => (int)f != -1);
            var organisationUnits = ds.Tables[2].Rows.Cast<DataRow>().Select(r => CommonHelper.GetGuid(r["organisationUnit_id"]));
            user = new AppUser(row, BOMandator.GetMandator(CommonHelper.GetGuid(row["mandator_id"])), functions, organisationUnits);
            _cache[userId] = user;
            log.DebugFormat("User {0} loaded", userId);
            return user;
        }

        /// <summary>
        /// Loads the user of a logon of the form "mandator\login", as <see cref="LogonName"/> gives it.
        /// </summary>
        public static AppUser Get(string logon, bool fromCache = true)
        {
            int separator = logon == null ? -1 : logon.IndexOf(LogonSeparator, StringComparison.Ordinal);
            if (separator <= 0)
                throw new ArgumentException("Logon '" + logon + "' is not of the form mandator\\login", nameof(logon));
            var parms = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", BOMandator.MandantId(logon.Substring(0, separator))),
                new SqlParameter("@login", logon.Substring(separator + LogonSeparator.Length))
            };
            object id;
            DbAccess db = new DbAccess();
            try
            {
                id = db.ExecuteScalar("sp_GetUserIdByLogin", parms);
            }
            finally
            {
                db.CloseConnection();
            }
            if (id == null || id == DBNull.Value)
                throw new DatabaseException("User '" + logon + "' not found", "sp_GetUserIdByLogin", (int)DbAccess.ReturnCode.Success);
            return Get((int)id, fromCache);
        }
    }
}
