namespace Veldabex.BizObjects
{
    #region Using Directives
    #region SystemuUsings
		using System;
		using System.Collections.Generic;
		using System.Data;
		using System.Data.SqlClient;
		using System.Linq;
		using System.Web;
		using System.Web.SessionState;
		using Dapper;
		using Newtonsoft.Json;
		using Newtonsoft.Json.Linq;
		using WELRODOR.Utils;
		using WELRODOR.Utils.DateFormatting;
		
		using Veldabex.BizObjects.Exceptions;
		using Veldabex.Core.DTO;
		using Veldabex.BizObjects.Linker;
		using Veldabex.BizObjects.Linker.Generators;
		using Veldabex.BizObjects.Mail;
		using Veldabex.BizObjects.Mail.ContextData;
		using Veldabex.BizObjects.Mail.Placeholders;
		using Veldabex.BizObjects.Model.AdminTool.ContentManagement;

		using Veldabex.Core;
		using Veldabex.Core.Enums;

		using Veldabex.Web.UI;
		using Veldabex.Web.UI.ViewModel.DTO.React;
		using Veldabex.DataAccess;
		using static Veldabex.BizObjects.BODependencies;
    #endregion

    #endregion

    /// <summary>
    /// Provides properties and methods for managing a Visual object.
    /// </summary>
    public class BOMessages
    {
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOMessages));

		/// <summary>
		/// Defining the type.
		/// </summary>
		public enum MessageTypeId { News, Announcement, none=5 };

        /// <summary>
        /// Column names of the returned message tables.
        /// </summary>
        public static class Columns
        {
            public static readonly string Id = "id";
            public static readonly string Title = "title";
            public static readonly string LastModifiedBy = "lastModifiedBy";
            public static readonly string LastModifiedDate = "lastModified";
            public static readonly string Begin = "validFrom";
            public static readonly string End = "validTo";
            public static readonly string TargetGroups = "targetGroups";
            public static readonly string FirstTwoTargetGroups = "firstTwoTargetGroups";
            public static readonly string AllLanguagesAvailable = "allLanguagesAvailable";
        }

        /// <summary>
        /// Gets a DataTable of all message types.
        /// </summary>
        /// <returns></returns>
        public static DataTable GetTypes()
        {
            // Define the table
            DataTable results = new DataTable("tblMessageTypes");
            results.Columns.Add("id", typeof(MessageTypeId));
            results.Columns.Add("name", typeof(string));

            // Fill it with every possible status
            foreach (MessageTypeId type in Enum.GetValues(typeof(MessageTypeId)))
            {
                // Rows are added in enum declaration order, which is the order GetValues returns
                // them. The id column holds the enum value, and name holds its identifier text.
                results.Rows.Add(new object[]{  type,
                                                type.ToString()});
            }

            return results;
        }
		
        /// <summary>
        /// Creates a new message.
        /// </summary>
        /// <param name="messageType_id">id</param>
        /// <param name="dependencyType_id">Related to...</param>  
        /// <param name="userCn">executing user id</param>  
        /// <param name="validFrom">Valid from...</param>  
        /// <param name="validTo">...to</param>  
        /// <param name="headline">Headline for message</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <param name="language_id">Language of texts</param>
        /// <param name="fotoFileId">optional image attached</param>
        /// <returns>Id, if created, Guid.Empty, if not.</returns>
        public static Guid New(MessageTypeId messageType_id, DependencyTypeId dependencyType_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id, Guid fotoFileId)
        {
            // Messages need a real author. A user id of 0 or below returns Guid.Empty without
            // touching the database.
            if (userId <= 0)
                return Guid.Empty; // At the moment we don't allow stranger messages
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@messageType_id", (int)messageType_id));
                sqlparams.Add(new SqlParameter("@dependencyType_id", (int)dependencyType_id));
                sqlparams.Add(new SqlParameter("@intUserCn", userId));
                // DateTime.MinValue and DateTime.MaxValue mean no start or end bound and are sent
                // as typed NULLs. This also keeps them away from SQL datetime, whose range does
                // not include DateTime.MinValue.
                if (!validFrom.Equals(DateTime.MinValue))
                    sqlparams.Add(new SqlParameter("@validFrom", validFrom));
                else
                    sqlparams.Add(new SqlParameter("@validFrom", SqlDbType.DateTime));
                if (!validTo.Equals(DateTime.MaxValue))
                    sqlparams.Add(new SqlParameter("@validTo", validTo));
                else
                    sqlparams.Add(new SqlParameter("@validTo", SqlDbType.DateTime));
                if (headline != null)
                    sqlparams.Add(new SqlParameter("@headline", headline));
                else
                    sqlparams.Add(new SqlParameter("@headline", SqlDbType.NVarChar));
                if (title != null)
                    sqlparams.Add(new SqlParameter("@title", title));
                else
                    sqlparams.Add(new SqlParameter("@title", SqlDbType.NVarChar));
                if (body != null)
                    sqlparams.Add(new SqlParameter("@body", body));
                else
                    sqlparams.Add(new SqlParameter("@body", SqlDbType.NText));
                // The new id comes back through this InputOutput parameter. It is read only when
                // the procedure reports error code 0. Any other code falls through to Guid.Empty.
                SqlParameter messageIdParam = new SqlParameter("@message_id", Guid.Empty);
                messageIdParam.Direction = ParameterDirection.InputOutput;
                sqlparams.Add(messageIdParam);
                // Language 0 is sent as NULL, leaving the choice of language to the stored
                // procedure.
                if (language_id != 0)
                    sqlparams.Add(new SqlParameter("@language_id", language_id));
                else
                    sqlparams.Add(new SqlParameter("@language_id", SqlDbType.Int));
                if (fotoFileId != Guid.Empty)
                    sqlparams.Add(new SqlParameter("@foto_file_id", fotoFileId));
                else
                    sqlparams.Add(new SqlParameter("@foto_file_id", SqlDbType.UniqueIdentifier));

                // Create the message
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_CreateMessage", sqlparams);
                if (errorCode == 0)
                {
                    return (Guid)messageIdParam.Value;
                }
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Creates a new message.
        /// </summary>
        /// <param name="messageType_id">id</param>
        /// <param name="dependencyType_id">Related to...</param>  
        /// <param name="userCn">executing user id</param>  
        /// <param name="validFrom">Valid from...</param>  
        /// <param name="validTo">...to</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <returns>Id, if created, Guid.Empty, if not.</returns>
        public static Guid New(MessageTypeId messageType_id, DependencyTypeId dependencyType_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id)
        {
            return New(messageType_id, dependencyType_id, userId, validFrom, validTo, headline, title, body, language_id, Guid.Empty);
        }

        /// <summary>
        /// Creates a new message valid immediately for all people under indefinite time.
        /// </summary>
        /// <param name="messageType_id">id</param>
        /// <param name="dependencyType_id">Related to...</param>  
        /// <param name="userCn">executing user id</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <returns>Id, if created, Guid.Empty, if not.</returns>
        public static Guid New(MessageTypeId messageType_id, DependencyTypeId dependencyType_id, int userId, string headline, string title, string body, int language_id)
        {
            // MinValue and MaxValue give a message with no validity bounds.
            return New(messageType_id, dependencyType_id, userId, DateTime.MinValue, DateTime.MaxValue, headline, title, body, language_id);
        }
		    
        /// <summary>
        /// Selects all messages currently valid.
        /// </summary>
        /// <param name="mandator_id">mandant</param>
        /// <param name="messageType_id">Message type to filter</param>
        /// <param name="userId">id of the user. The function returns messages dedicated to the user or related to any terget groups assigned to that user</param>  
        /// <param name="ignoreDate">Get all messages not considering the date</param>  
        /// <param name="language_id">Language in which to read all messages</param>  
        /// <param name="sortByValidFrom">Sort by validFrom and not by validTo (ignoring the parameter) should ignoreDate ibe seten to true</param>  
        /// <param name="returnBody">Returns the body text is sent with the datatable</param>
        /// <param name="rows">Number of rows to be selected - not more</param>        
        /// <returns>Dataset of emails.</returns>
        /// <remarks>Columns contained in the returned dataset: (for id see Columns struct)</remarks>
        public static DataTable Select(Guid mandator_id, MessageTypeId messageType_id, int userId, DependencyTypeId dependencyType_id, bool ignoreDate, int language_id, bool sortByValidFrom, bool returnBody, ref int rows)
        {
            return Select(mandator_id, messageType_id, userId, dependencyType_id, ignoreDate, language_id, sortByValidFrom, returnBody, null, ref rows);
        }



        /// <summary>
        /// Selects all messages currently valid.
        /// </summary>
        /// <param name="mandator_id">mandant</param>
        /// <param name="messageType_id">Message type to filter</param>
        /// <param name="userId">id of the user. The function returns messages dedicated to the user or related to any terget groups assigned to that user</param>  
        /// <param name="ignoreDate">Get all messages not considering the date</param>  
        /// <param name="language_id">Language in which to read all messages</param>  
        /// <param name="sortByValidFrom">Sort by validFrom and not by validTo (ignoring the parameter) should ignoreDate ibe seten to true</param>  
        /// <param name="returnBody">Returns the body text is sent with the datatable</param>
        /// <param name="getOnlyFrom">If a datetime is passed the returned dataset will only contain result newer than the passed datetime</param>
        /// <param name="rows">Number of rows to be selected - not more</param>        
        /// <returns>Dataset of emails.</returns>
        /// <remarks>Columns contained in the returned dataset: (for id see Columns struct)</remarks>
        public static DataTable Select(Guid mandator_id, MessageTypeId messageType_id, int userId, DependencyTypeId dependencyType_id, bool ignoreDate, int language_id, bool sortByValidFrom, bool returnBody, DateTime? getOnlyFrom, ref int rows)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                // rows acts as both input and output. 0 means return only the count and get null
                // back. A negative value sends a NULL limit and leaves rows unchanged. A positive
                // value limits the result and is overwritten with the total count from the
                // database.
                bool wantConcreteRows = (rows != 0); // Get the rows or get only the count?
                if (!mandator_id.Equals(Guid.Empty))
                    sqlparams.Add(new SqlParameter("@mandator_id", mandator_id));
                else
                    sqlparams.Add(new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));
                if (messageType_id != MessageTypeId.none)
                    sqlparams.Add(new SqlParameter("@messageType_id", (int)messageType_id));
                else
                    sqlparams.Add(new SqlParameter("@messageType_id", SqlDbType.Int));
                if (userId > 0)
                    sqlparams.Add(new SqlParameter("@intUserCn", userId));
                else
                    sqlparams.Add(new SqlParameter("@intUserCn", SqlDbType.Int));
                if (dependencyType_id != DependencyTypeId.None)
                    sqlparams.Add(new SqlParameter("@dependencyType_id", (int)dependencyType_id));
                else
                    sqlparams.Add(new SqlParameter("@dependencyType_id", SqlDbType.Int));
                sqlparams.Add(new SqlParameter("@ignoreDate", (ignoreDate ? (Byte)1 : (Byte)0)));
                SqlParameter maxRecordsParam = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
                maxRecordsParam.Direction = ParameterDirection.InputOutput;
                maxRecordsParam.IsNullable = true;
                maxRecordsParam.Value = DBNull.Value;
                // For example, rows = 10 sends 10 and, after the call, rows holds the count
                // reported by sp_GetMessages. rows = -1 sends DBNull and rows stays -1.
                if (rows >= 0)
                    maxRecordsParam.Value = rows;
                sqlparams.Add(maxRecordsParam);
                if (language_id != 0)
                    sqlparams.Add(new SqlParameter("@language_id", language_id));
                else
                    sqlparams.Add(new SqlParameter("@language_id", SqlDbType.Int));
                sqlparams.Add(new SqlParameter("@returnBody", returnBody ? 1 : 0));
                if (sortByValidFrom)
                    sqlparams.Add(new SqlParameter("@sortByValidFrom", (Byte)1));
                else
                    sqlparams.Add(new SqlParameter("@sortByValidFrom", SqlDbType.TinyInt));
                if (getOnlyFrom != null)
                    sqlparams.Add(new SqlParameter("@getOnlyFrom", getOnlyFrom));
                else
                    sqlparams.Add(new SqlParameter("@getOnlyFrom", SqlDbType.DateTime));

                // select the emails
                db = new DbAccess();
                DataSet results;
                int errorCode = db.GetDataSetRows(out results, "sp_GetMessages", sqlparams);
                if (errorCode != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_getMessages", errorCode);
                }

                // This is only read back when it was sent as a number. For negative input the
                // output is skipped, which avoids casting a possible DBNull.
                if (rows >= 0)
                    rows = (int)maxRecordsParam.Value;

                if (wantConcreteRows)
                {
                    return results.Tables[0];
                }
            }
            finally
            {
                if (db != null) db.CloseConnection();
            }
            // null is returned when rows was 0. Callers then read the count through the ref
            // parameter, as GetCount does.
            return null; // returns just the count 
        }

        /// <summary>
        /// Selects all messages currently valid.
        /// </summary>
        /// <param name="messageType_id">Message type to filter</param>
        /// <param name="user">User object of the executing user</param>
        /// <param name="dependencyType_id">dependency type to filter</param>
        /// <param name="returnBody">Returns the body text is sent with the datatable</param>
        /// <returns>Dataset of emails.</returns>
        /// <remarks>Columns contained in the returned dataset: (for id see Columns struct)</remarks>
        public static DataTable Select(MessageTypeId messageType_id, AppUser user, DependencyTypeId dependencyType_id, bool returnBody)
        {
            // -1 asks for all rows with no count written back. ignoreDate is true here, so the
            // validity period is not applied.
            int rows = -1;
            return Select(Guid.Empty, messageType_id, user.UserId, dependencyType_id, true, user.LanguageId, false, returnBody, null, ref rows);
        }

        /// <summary>
        /// Selects all messages currently valid, but just returns the number
        /// </summary>
        /// <param name="messageType_id">Message type to filter</param>
        /// <param name="user">User object of the executing user</param>
        /// <param name="dependencyType_id">dependency type to filter</param>
        /// <param name="ignoreDate">Ignore date (filter)</param>
        /// <returns>Number of messages.</returns>
        public static int GetCount(MessageTypeId messageType_id, AppUser user, DependencyTypeId dependencyType_id, bool ignoreDate)
        {
            // 0 puts Select into count-only mode. The returned table is always null and only
            // result is meaningful.
            int result = 0;
            DataTable dt = Select(Guid.Empty, messageType_id, user.UserId, dependencyType_id, ignoreDate, user.LanguageId, false, false, null, ref result);

            return result;
        }

        /// <summary>
        /// Selects all messages.
        /// </summary>
        /// <param name="mandator_id">mandant</param>
        /// <param name="user">executing user</param>
        /// <param name="messageType_id">Type of message to filter</param>
        /// <param name="dependencyType_id">Dependency to filter</param>
        /// <param name="orderBy">Column to sort after</param>        
        /// <param name="bAscending">Should the field sorted ascending?</param>        
        /// <param name="titleFilter">Only titles including this string are shown</param>        
        /// <param name="modifiedFilter">Only users with a change including this string are shown</param>        
        /// <param name="mandatorLanguages">List of mandator languages for filter</param>    
        /// <param name="nCursorPos">first column to return relative to current sort and so on - used to realize rolling list of paged content</param>    
        /// <param name="nMaxRecords">number of columns to return (page size)</param>     
        /// <param name="nMaxRecordsInDatabase">Number of rows in database matching the filter settings.</param>   
        /// <returns>Dataset of themes.</returns>
        /// <remarks>Columns contained in the returned dataset: (for id see Columns struct)</remarks>
        public static DataTable Select(Guid mandator_id, AppUser user, MessageTypeId messageType_id, DependencyTypeId dependencyType_id, string orderBy, bool bAscending, string titleFilter, string modifiedFilter, List<int> mandatorLanguages, int nCursorPos, int? nMaxRecords, ref int nMaxRecordsInDatabase, int? targetGroupId = null)
        {

            List<SqlParameter> sqlparams = new List<SqlParameter> {
                      new SqlParameter("@mandator_id",mandator_id),
                      (dependencyType_id == DependencyTypeId.TargetGroup && !user.HasFunction(Core.Enums.Function.ContentManagement) ? 
                          new SqlParameter("@tgm_user_id", user.UserId) // Only messages related to groups supervisod by this user shall be shown
                        : new SqlParameter("@tgm_user_id", SqlDbType.Int)), // Acces is granted or not related to groups => Show all                                             
                      new SqlParameter("@messageType_id", (int)messageType_id),
                      new SqlParameter("@dependencyType_id", (int)dependencyType_id),
                      new SqlParameter("@orderBy", orderBy),
                      new SqlParameter("@sortOrder", bAscending ? 0:1),
                      new SqlParameter("@cursorPos", nCursorPos),
                      (nMaxRecords == null || nMaxRecords == -1) ? new SqlParameter("@recordsPerPage", SqlDbType.Int) : new SqlParameter("@recordsPerPage", nMaxRecords),
                      new SqlParameter("@titleFilter",SqlDbType.NVarChar) {Value=DbUtil.WildcardSearch(titleFilter,true,true,true)},
                      new SqlParameter("@modifiedyBy",SqlDbType.NVarChar) {Value=DbUtil.WildcardSearch(modifiedFilter,true,true,true)},
                      new SqlParameter("@language_id",user.LanguageId),
                      DbUtil.Param("@mandatorLanguages",mandatorLanguages),
                      new SqlParameter("@targetGroupId",SqlDbType.Int) { Value=targetGroupId}
                  };

            DataSet dataSetToFill;
            using (var db = new DbAccess())
            {
                int errorCode = db.GetDataSetRows(out dataSetToFill, "sp_GetMessageList", sqlparams);
                if (errorCode != 0)
                {
                    throw new DatabaseException("Error reading message list ", "sp_GetMessageList", errorCode);
                }
            }

            // Anything other than exactly one result table is treated as no data. The total is
            // reset to 0 and null is returned.
            if (dataSetToFill != null && dataSetToFill.Tables.Count == 1)
            {
                DataTable resultDataTable = dataSetToFill.Tables[0];
                if (resultDataTable.Rows.Count > 0)
                {
                    var firstRow = resultDataTable.Rows[0];
                    // The total match count is repeated on each row and read from the first. With
                    // no rows, nMaxRecordsInDatabase keeps its incoming value.
                    nMaxRecordsInDatabase = DbUtil.GetColumnValue<int>(firstRow, "totalCount");
                }
                return resultDataTable;
            }
            else
            {
                nMaxRecordsInDatabase = 0;
                return null;
            }
        }
		
        /// <summary>
        /// Gets data of message directly.
        /// </summary>
        /// <param name="message_id">Id of the message</param>
        /// <param name="language_id">Language in which to read message</param>
        /// <param name="useFallbackLanguage">Should the message be read in fallback language if not translated to selected language</param>
        /// <returns>Datarow</returns>
        /// <remarks>Columns contained in the returned dataset: (for id see Columns struct)</remarks>
        public static DataRow Select(Guid message_id, int language_id, bool useFallbackLanguage)
        {
            if (message_id.Equals(Guid.Empty))
                return null;
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                sqlparams.Add(new SqlParameter("@useFallbackLanguage", useFallbackLanguage ? 1 : 0));
                sqlparams.Add(new SqlParameter("@language_id", language_id));

                // select the emails
                db = new DbAccess();
                DataSet results;
                int errorCode = db.GetDataSetRows(out results, "sp_GetMessage", sqlparams);
                if (errorCode != 0)
                {
                    throw new DatabaseException("Error reading message ", "sp_GetMessage", errorCode);
                }

                // Only the first row is returned. When useFallbackLanguage is set, the procedure
                // may supply text in a language other than language_id.
                if (results.Tables[0].Rows.Count > 0)
                    return results.Tables[0].Rows[0];

            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            return null;
        }

        public static DependencyTypeId GetMessageType(Guid message_id)
        {
            if (message_id.Equals(Guid.Empty))
                return DependencyTypeId.None;
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                // select the emails
                db = new DbAccess();
                DataSet results;
                int errorCode = db.GetDataSetRows(out results, "SELECT dependencyType_id FROM tblMessages WHERE id=@message_id", sqlparams, CommandType.Text);
                if (errorCode != 0)
                {
                    throw new DatabaseException("Error reading message ", "SELECT dependencyType_id FROM tblMessages WHERE id=", errorCode);
                }

                // Anything but exactly one row, for example an unknown id, yields
                // DependencyTypeId.None.
                if (results.Tables[0].Rows.Count == 1)
                    return (DependencyTypeId)results.Tables[0].Rows[0]["dependencyType_id"];

            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            return DependencyTypeId.None;
        }

        /// <summary>
        /// Deletes a email message.
        /// </summary>
        /// <param name="message_id">Id of the message</param>
        /// <returns>True on success, false on failure.</returns>
        public static bool DeleteMessagePhysical(Guid message_id)
        {
            // An empty id is rejected before any database call and returns false.
            if (message_id.Equals(Guid.Empty))
                return false; // we do not allow this to prevent problems
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_DeleteMessagePhysical", sqlparams);
                if (errorCode == 0)
                {
                    return true;
                }
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            return false;
        }

		
        /// <summary>
        /// Updates a message.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="userId">executing userid</param>
        /// <param name="validFrom">Valid from...</param>  
        /// <param name="validTo">...to</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <param name="language_id">language in which message is written</param>
        /// <param name="fotoFileId">optional image attached</param>
        /// <returns>True, if updated. False if not.</returns>
        public static int Update(Guid message_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id, Guid fotoFileId)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", (Guid)message_id));
                if (userId > 0)
                    sqlparams.Add(new SqlParameter("@intUserCn", userId));
                else
                    sqlparams.Add(new SqlParameter("@intUserCn", SqlDbType.Int));
                if (!validFrom.Equals(DateTime.MinValue))
                    sqlparams.Add(new SqlParameter("@validFrom", validFrom));
                else
                    sqlparams.Add(new SqlParameter("@validFrom", SqlDbType.DateTime));
                if (!validTo.Equals(DateTime.MaxValue))
                    sqlparams.Add(new SqlParameter("@validTo", validTo));
                else
                    sqlparams.Add(new SqlParameter("@validTo", SqlDbType.DateTime));
                if (headline != null)
                    sqlparams.Add(new SqlParameter("@headline", headline));
                else
                    sqlparams.Add(new SqlParameter("@headline", SqlDbType.NVarChar));
                if (title != null)
                    sqlparams.Add(new SqlParameter("@title", title));
                else
                    sqlparams.Add(new SqlParameter("@title", SqlDbType.NVarChar));
                if (body != null)
                    sqlparams.Add(new SqlParameter("@body", body));
                else
                    sqlparams.Add(new SqlParameter("@body", SqlDbType.NText));
                if (language_id != 0)
                    sqlparams.Add(new SqlParameter("@language_id", language_id));
                else
                    sqlparams.Add(new SqlParameter("@language_id", SqlDbType.Int));
                if (fotoFileId != Guid.Empty)
                    sqlparams.Add(new SqlParameter("@foto_file_id", fotoFileId));
                else
                    sqlparams.Add(new SqlParameter("@foto_file_id", SqlDbType.UniqueIdentifier));

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_ChangeMessage", sqlparams);
                // The raw procedure error code is returned, with 0 meaning success, despite the
                // boolean wording of the summary.
                return errorCode;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
        }

        /// <summary>
        /// Updates a message.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="userId">executing userid</param>
        /// <param name="validFrom">Valid from...</param>  
        /// <param name="validTo">...to</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <param name="language_id">language in which message is written</param>
        /// <returns>True, if updated. False if not.</returns>
        public static int Update(Guid message_id, int userId, DateTime validFrom, DateTime validTo, string headline, string title, string body, int language_id)
        {
            return Update(message_id, userId, validFrom, validTo, headline, title, body, language_id, Guid.Empty);
        }

        /// <summary>
        /// Updates a message valid immediately for all people under indefinite time.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>  
        /// <param name="userCn">executing user id</param>  
        /// <param name="title">Title of the message</param>
        /// <param name="body">Message body</param>
        /// <returns>True, if updated. False if not.</returns>
        public static int Update(Guid message_id, int userId, string title, string body, int language_id)
        {
            // The headline is passed as null, so it is sent to sp_ChangeMessage as SQL NULL.
            return Update(message_id, userId, DateTime.MinValue, DateTime.MaxValue, null, title, body, language_id);
        }
		
        /// <summary>	
        /// Gets all target groups supervised by a user this message is assigned to.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="getAll">retreive all (even not assigned)</param>
        /// <param name="executingUser">the user who is retrieving the data</param>
        /// <returns>List of target group dataTable, if updated. false if no target group was updated.</returns>
        public static DataTable GetTargetGroups(Guid message_id, bool getAll, AppUser user)
        {
            DbAccess db = null;
            try
            {

                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                sqlparams.Add(new SqlParameter("@intGetAllTargetGroups", (getAll ? 1 : 0)));
                // A null user, or a content manager, sends NULL for @user_id and gets groups
                // without a supervisor filter.
                if (user != null && !user.HasFunction(Function.ContentManagement))
                    sqlparams.Add(new SqlParameter("@user_id", user.UserId)); //Only target supervised by user if he is not contentmanager
                else
                    sqlparams.Add(new SqlParameter("@user_id", SqlDbType.Int)); // no target group filter

                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_GetTargetGroupsForMessage", sqlparams);
                if (errorCode != 0)
                {
                    throw new DatabaseException("Error reading target group for messages ", "sp_GetTargetGroupForMessage", errorCode);
                }
                if (dsDummy.Tables != null)
                    return dsDummy.Tables[0];
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            return null;
        }
		
        /// <summary>
        /// Applies a message to a target group.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="targetGroup_id">Id of the target Group</param>
        /// <returns></returns>
        public static bool ApplyToTargetGroup(Guid message_id, int targetGroup_id)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                sqlparams.Add(new SqlParameter("@targetgroup_id", targetGroup_id));

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_ApplyMessageToTargetGroup", sqlparams);
                return errorCode == 0;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
        }

        /// <summary>
        /// Applies a message to a target group.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="targetGroup_id">Id of the target Group</param>
        /// <returns></returns>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroup_ids)
        {
            // A negative group id removes the message from every target group before the new set
            // is applied, making this a full replacement.
            RemoveFromTargetGroup(message_id, -1);
            return SetTargetGroups(message_id, targetGroup_ids, null);
        }

        /// <summary>
        /// Applies a message to a target group.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="targetGroup_id">Id of the target Group</param>
        /// <returns></returns>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroupAssign_ids, int[] targetGroupRemove_ids)
        {
            // Removals run before assignments, and every call runs even after a failure. The
            // result is true only if all of them returned error code 0.
            bool returnValue = true;
            if (targetGroupRemove_ids != null)
                foreach (int targetGroup_id in targetGroupRemove_ids)
                    returnValue &= RemoveFromTargetGroup(message_id, targetGroup_id);
            if (targetGroupAssign_ids != null)
                foreach (int targetGroup_id in targetGroupAssign_ids)
                    returnValue &= ApplyToTargetGroup(message_id, targetGroup_id);
            return returnValue;
        }
		
		
        /// <summary>
        /// Removes a message from a target group.
        /// </summary>
        /// <param name="message_id">ID of the message.</param>
        /// <param name="targetGroup_id">Id of the target group.</param>
        /// <returns></returns>
        public static bool RemoveFromTargetGroup(Guid message_id, int targetGroup_id)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                // Any negative id, not only -1, sends NULL and removes the message from all target
                // groups.
                if (targetGroup_id >= 0)
                    sqlparams.Add(new SqlParameter("@targetgroup_id", targetGroup_id));
                else
                    sqlparams.Add(new SqlParameter("@targetgroup_id", SqlDbType.Int)); // remove from all target groups

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_RemoveMessageFromTargetGroup", sqlparams);
                return errorCode == 0;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
        }

        /// <summary>
        /// Applies a message to a theme.
        /// </summary>
        /// <param name="message_id">Id of the message.</param>
        /// <param name="theme_id">Id of the theme</param>
        /// <returns></returns>
        public static bool ApplyToTheme(Guid message_id, Guid theme_id)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                sqlparams.Add(new SqlParameter("@theme_id", theme_id));

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_ApplyMessageToTheme", sqlparams);
                return errorCode == 0;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
        }

        /// <summary>
        /// Removes a message from a theme.
        /// </summary>
        /// <param name="message_id">ID of the message.</param>
        /// <param name="theme_id">ID of the theme</param>
        /// <returns></returns>
        public static bool RemoveFromTheme(Guid message_id, Guid theme_id)
        {
            DbAccess db = null;
            try
            {
                List<SqlParameter> sqlparams = new List<SqlParameter>();
                sqlparams.Add(new SqlParameter("@message_id", message_id));
                // Guid.Empty sends NULL, which removes the message from all themes.
                if (!theme_id.Equals(Guid.Empty))
                    sqlparams.Add(new SqlParameter("@theme_id", theme_id));
                else
                    sqlparams.Add(new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier)); // remove from all themes

                // Update the record
                db = new DbAccess();
                DataSet dsDummy;
                int errorCode = db.GetDataSetRows(out dsDummy, "sp_RemoveMessageFromTheme", sqlparams);
                return errorCode == 0;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
        }


        /// <summary>
        /// Sets the library tag for a message
        /// </summary>
        /// <param name="content_id">message id</param>
        /// <param name="category_id">id of the category wanted</param>
        /// <returns></returns>
        public static bool SetLibraryTag(Guid message_id, Guid category_id)
        {
            DbAccess db = new DbAccess();

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", message_id),
                (!category_id.Equals(Guid.Empty) ? new SqlParameter("@category_id", category_id) : new SqlParameter("@category_id", SqlDbType.UniqueIdentifier))
            };

            bool returnValue = false;
            try
            {
                // Success means Execute returned 0.
                returnValue = db.Execute("sp_SetMessageLibraryTag", parameters) == 0;
            } 
            finally
            {
                db.CloseConnection();
            }

            return returnValue;
        }

        // ----------------------------------------------------------------------------
        [Serializable]
        public class LanguageDependentData
        {
            public string Title { get; set; }
            public string Body { get; set; }
            public string Headline { get; set; }
        }
        // ----------------------------------------------------------------------------

        /// <summary>
        /// Retrieves an entire news item from the database using the passed value selector/l.
        /// </summary>
        /// <param name="messageId">id of the news item to grab</param>
        /// <returns>A result containing a `Veldabex.Core.DTO.Message` containing all the loc data for the item.</returns>
        public Result<Message> GetMessageNonLocalized(Guid messageId)
        {
            const string storedProcName = "sp_GetMessageNonLocalized";

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    var result = connection.QueryFirstOrDefault<Message>(storedProcName,
                        new { messageId },
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout);
                    // An unknown id gives a successful Result whose value is null.
                    return Result.Ok(result);
                }
                catch (SqlException sqlException)
                {
                    var errorMessage = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMessage, sqlException);
                    return Result.Fail<Message>(errorMessage);
                }
            }
        }

        /// <summary>
        /// Retrieves resources in list from the database using the provided resource id.
        /// </summary>
        /// <param name="resourceId">id of the resource to know attachments for</param>
        /// <returns>An enumerable of all resources/attachments matching the provided criteria.</returns>
        public Result<List<Resource>> GetResources(Guid? resourceId)
        {
            // Both null and Guid.Empty fail before a connection is opened.
            if ((resourceId ?? Guid.Empty) == Guid.Empty)
            {
                return Result.Fail<List<Resource>>("Can't return resources for null or empty resource Id.");
            }
            const string storedProcName = "sp_SelectResources";

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    var result = connection.Query<Resource>(storedProcName,
                        new { resourceId },
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout).ToList();
                    return Result.Ok(result);
                }
                catch (SqlException sqlException)
                {
                    var errorMessage = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMessage, sqlException);
                    return Result.Fail<List<Resource>>(errorMessage);
                }
            }
        }

        public Result<List<int>> GetAssignedTargetGroups(Guid messageId)
        {
            const string storedProcName = "sp_GetTargetGroupsForMessage";

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    // Only the first column of each row is mapped to int. intGetAllTargetGroups =
                    // 0 restricts the result to assigned groups, and no user filter parameter is
                    // sent.
                    var result = connection.Query<int>(storedProcName,
                        new { message_id = messageId, intGetAllTargetGroups = 0 },
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout).ToList();
                    return Result.Ok(result);
                }
                catch (SqlException sqlException)
                {
                    var errorMessage = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMessage, sqlException);
                    return Result.Fail<List<int>>(errorMessage);
                }
            }
        }

        /// <summary>
        /// Returns the text for the resource/news item/whatever for the requested language,
        /// or falls back to default language or returns any non-empty result.
        /// </summary>
        /// <param name="localisedValues">The `LocalisedTexts` dictionary of language id to text.</param>
        /// <param name="desiredLanguageId">The first language id to search for.</param>
        /// <param name="fallbackLanguageId">The language id to fall back to, if the first param match fails.</param>
        /// <param name="ifStillEmptyTakeAnyValue">If set, if the desired language and fallback searches fail, will return any non-empty value.</param>
        /// <returns>The result of the localisation.</returns>
        public static Result<string> GetLocalisedString(
            Dictionary<int, string> localisedValues, 
            int desiredLanguageId, 
            int? fallbackLanguageId = null, 
            bool ifStillEmptyTakeAnyValue = true)
        {
            if (localisedValues == null || localisedValues.Count == 0)
            {
                return Result.Fail<string>("Can't localise with no localisedValues.");
            }

            // Lookup order is the desired language, then the fallback language, then the first
            // non-empty text if allowed. An exact-language match is returned even when its text is
            // empty.
            if (localisedValues.ContainsKey(desiredLanguageId))
            {
                return Result.Ok(localisedValues[desiredLanguageId]);
            }


            if (fallbackLanguageId != null && localisedValues.ContainsKey(fallbackLanguageId.Value))
            {
                return Result.Ok(localisedValues[fallbackLanguageId.Value]);
            }

            // For example, with {1:"", 2:"Hallo"}, desired 3 and no fallback, this returns
            // "Hallo".
            if (ifStillEmptyTakeAnyValue)
            {
                if (localisedValues.Values.Any(v => !string.IsNullOrEmpty(v)))
                {
                    return Result.Ok(localisedValues.Values.First(v => !string.IsNullOrEmpty(v)));
                }
            }

            return Result.Fail<string>("No appropriate localised text could be found.");
        }

        /// <summary>
        /// Adds the supplied message to the database.
        /// </summary>
        /// <param name="message">The Message object to insert.</param>
        /// <param name="executingUserId">User Id of the user doing the upload.</param>
        /// <returns>A success/failure result containing the ID of the new message or an error message.</returns>
        public Result<Guid> New(MessageModel message, int executingUserId)
        {
            if (message == null)
            {
                return Result.Fail<Guid>("supplied message was null.");
            }
            const string storedProcName = "sp_NewMessage";
            var parameters = new DynamicParameters(new
            {
                messageType = message.MessageType,
                dependencyType = message.DependencyType,
                titles = DbUtil.ConvertPairsToDataTable(message.LocalizedTitles, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                headlines = DbUtil.ConvertPairsToDataTable(message.LocalizedHeadlines, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                bodies = DbUtil.ConvertPairsToDataTable(message.LocalizedBodies, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                validFrom = message.ValidFrom,
                validTo = message.ValidTo,
                targetGroupsToSet = DbUtil.ConvertToDataTable(message.AssignedTargetGroups, "value").AsTableValuedParameter("dbo.typeIntList"),
                intUserCn = executingUserId,
                fotoFileId = message.ImageFileId
            });
            // The procedure writes the created id into this output parameter. It is read only when
            // Execute reports affected rows above 0.
            parameters.Add("@MessageId", null, dbType: DbType.Guid, direction: ParameterDirection.Output);

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    var execResult = connection.Execute(storedProcName, parameters,
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout);
                    // Zero or negative affected rows are reported as a failure. A negative value
                    // can occur when the procedure turns off row counting.
                    if (execResult > 0)
                    {
                        var newGuid = parameters.Get<Guid>("@MessageId");
                        return Result.Ok(newGuid);
                    }
                    else
                    {
                        return Result.Fail<Guid>($"'{storedProcName}' failed returning {execResult}");
                    }
                }
                catch (SqlException sqlException)
                {
                    var errorMessage = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMessage, sqlException);
                    return Result.Fail<Guid>(errorMessage);
                }
            }
        }


        /// <summary>
        /// Applies updates to the supplied message in the database.
        /// </summary>
        /// <param name="message">The updated message object to replace the existing with.</param>
        /// <param name="executingUserId">User Id of the user doing the upload.</param>
        /// <returns>A success or failure result, as well as some user-friendly message.</returns>
        public Result<Message> Update(MessageModel message, int executingUserId)
        {
            // An update needs an existing id. New messages go through New instead.
            if (message == null || !message.Id.HasValue)
            {
                return Result.Fail<Message>("supplied message or its ID was null.");
            }
            const string storedProcName = "sp_UpdateMessage";

            var parameters = new
            {
                message.Id,
                message.LocalizedTitleId,
                titles = DbUtil.ConvertPairsToDataTable(message.LocalizedTitles, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                message.LocalizedHeadlineId,
                headlines = DbUtil.ConvertPairsToDataTable(message.LocalizedHeadlines, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                message.LocalizedBodyId,
                bodies = DbUtil.ConvertPairsToDataTable(message.LocalizedBodies, "key", "value").AsTableValuedParameter("dbo.typeIntStringPairs"),
                message.ValidFrom,
                message.ValidTo,
                targetGroupsToSet = DbUtil.ConvertToDataTable(message.AssignedTargetGroups, "value").AsTableValuedParameter("dbo.typeIntList"),
                intUserCn = executingUserId,
                fotoFileId = message.ImageFileId
            };

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                try
                {
                    // QuerySingle throws InvalidOperationException unless exactly one row comes
                    // back. Only SqlException is caught and turned into a failed result.
                    var result = connection.QuerySingle<Message>(storedProcName,
                        parameters,
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout);

                    return Result.Ok(result);

                }
                catch (SqlException sqlException)
                {
                    var errorMessage = $"SQL Exception occurred when executing '{storedProcName}'";
                    log.Error(errorMessage, sqlException);
                    return Result.Fail<Message>(errorMessage);
                }
            }
        }

        /// <summary>
        /// Grab all the tile news for the learner homepage.
        /// </summary>
        /// <param name="user">AppUser object</param>
        /// <param name="languageId">Language to pull down</param>
        /// <param name="rootUrl">Root url of app</param>
        /// <param name="recordsPerTile">Number of records to fetch in each tile</param>
        /// <param name="newsComponentType">Which component in the right nav we are grabbing news for</param>
        /// <returns>Tile news records.</returns>
        public static List<NewsItemData> GetTileNews(AppUser user, int languageId, string rootUrl, System.Uri requestedUri, int recordsPerTile, NewsComponentType newsComponentType)
        {
            int executingUserId = user.UserId;
            Guid mandatorId = user.MandantId;
            int intUserCn = executingUserId;
            int intLanguageId = languageId;
            var parameters = new
            {
                intUserCn,
                mandatorId,
                intLanguageId,
                recordsPerTile
            };

            // The anonymous parameters are wrapped in DynamicParameters so the output parameter
            // @recordsInDatabase can be added. Its value is never read after the query.
            var parameters2 = new DynamicParameters(parameters);
            parameters2.Add("@recordsInDatabase", null, dbType: DbType.Int32, direction: ParameterDirection.Output);
            // The user is loaded again by id to reach the mandator's background setting and
            // identity for link building. The passed AppUser is still used for date formatting.
            var externalUser = AppUser.Get(executingUserId, false);
            var newsBackground = externalUser.Mandator.GetSetting("LearnerDesktop.UI.NewsBackground.Large");
            // An empty setting falls back to the bundled default news image. A null setting is
            // kept as null.
            if (newsBackground == string.Empty) { newsBackground = "./Images/_SysImages/image_news_large.png";}
            var result = new List<NewsItemData>();

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                result = connection.Query<NewsItemData>("sp_TileNews",
                    parameters2,
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).
                    Select(a =>
                    {
                        // The requested URI is rebuilt through ParseQueryString and ToString, so
                        // the query string is re-encoded in a normalised form before it is handed
                        // to the link generator. A fresh builder is made per item so no item
                        // changes another item's URI.
                        var uri = new System.UriBuilder(requestedUri);
                        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                        uri.Query = query.ToString();

                        // Each news item links as an Information object of link type Info for the
                        // current user and mandator.
                        var newsLinkGenerator = new NewsLinkGenerator(new LinkSpecification { LinkedObjectId = a.id, LinkedObjectType = LinkedObjectType.Information, LinkType = ItemLinkType.Info }, externalUser.Mandator, externalUser.UserId, uri.Uri, rootUrl);
                        var link = newsLinkGenerator.GenerateLink();

                        return new NewsItemData
                        {
                            id = a.id,
                            titleForLearner = HtmlStringTools.HtmlToPlainText(a.titleForLearner),
                            startdate = a.startdate,
                            info = HtmlStringTools.HtmlToPlainText(a.info),
                            foto_file_id = a.foto_file_id,
                            link = link
                        };
                    }).ToList();
                
                // HtmlToPlainText runs inside the projection, and HtmlDecode runs afterwards. The
                // decode order matters: entities left by the plain-text conversion are turned back
                // into characters only for non-blank info.
                foreach(var itemData in result)
                {
                    if (!string.IsNullOrWhiteSpace(itemData.info))
                        itemData.info = HtmlStringTools.HtmlDecode(itemData.info);
                    itemData.localizedDate = user.GetDateTimeNoWeekLongString(itemData.startdate, false);
                    // Items with no image, whether null or Guid.Empty, use the mandator
                    // background. All others point to the stored file URL.
                    if (itemData.foto_file_id == null || itemData.foto_file_id == Guid.Empty || !itemData.foto_file_id.HasValue)
                        itemData.imageSource = newsBackground;
                    else
                        itemData.imageSource = BOFiles.GetFileURL(rootUrl, itemData.foto_file_id.ToString(), string.Empty, true);
                }
                return result;
            }
        }

        /// <summary>
        /// Sends the email for a message to all users of a certain group, that are not already flagged in the lookupUsers dictionary
        /// </summary>
        /// <param name="mandator">This groups mandator</param>
        /// <param name="nTargetGroupId">The id of the target group</param>
        /// <param name="lookupUsers">The lookup dictionary that was build</param>
        /// <param name="validFrom">To display in the mail</param>
        /// <param name="languageData">Mapping of languageid and headlines, bodies and titles</param>
        /// <param name="author">Author of the news</param>
        /// <param name="messageId">ID of the message send (ID of the news)</param>
        /// <history>13.01.2016 added messageid and author</history> 
        /// <history>11.08.2020 run through mail factory</history> 
        public static void SendEMailReminderToAllUsersOfTargetGroup(Mandator mandator, int nTargetGroupId, Dictionary<int, bool> lookupUsers, DateTime validFrom, Dictionary<int, LanguageDependentData> languageData,string author, Guid messageId)
        {
            // Only the news-reminder flag is switched on. The other three filters are passed as
            // false, so the returned rows are limited to users who want news reminders.
            var emailReminderSettings = GetEMailReminderSettings(mandator.Id, nTargetGroupId.ToString(), false, false, false, true);
            if (emailReminderSettings == null) return;

            foreach (DataRow dr in emailReminderSettings.Rows)
            {
                var userId = int.Parse(dr["intUserCn"].ToString());
                // lookupUsers is shared across calls for several target groups. A user who belongs
                // to two groups is mailed once, by whichever group is processed first.
                if (!lookupUsers.ContainsKey(userId))
                {
                    var firstName = dr["Vorname"].ToString();
                    var lastName = dr["Nachname"].ToString();
                    var email = dr["email"].ToString();
                    var uname = dr["descUserCn"].ToString();
                    // This is a resource key, not literal subject text. It is passed as-is to
                    // CoordinatedMailSender.
                    var subject = "Lernzentrum.Settings.NewsReminder.ANNOUNCE";

                    var languageId = int.Parse(dr["Language_ID"].ToString());
                    var text = string.Empty;
                    var headline = string.Empty;
                    var title = string.Empty;

                    if (languageData.ContainsKey(languageId))
                    {
                        text = languageData[languageId].Body;
                        headline = languageData[languageId].Headline;
                        title = languageData[languageId].Title;
                    }
                    else 
                    {
                        // When the recipient's language has no entry, the first key of
                        // languageData is used. Dictionary key order is not a defined ordering, so
                        // this fallback language is not guaranteed to be any particular language.
                        // An empty languageData makes First() throw, so callers must supply at
                        // least one language.
                        var newLanguageId = languageData.Keys.First();
                        text = languageData[newLanguageId].Body;
                        headline = languageData[newLanguageId].Headline;
                        title = languageData[newLanguageId].Title;
                    }

                    var affectedUser =  new AffectedUser(userId, uname, lastName, firstName, languageId, email, mandator.Id);
                    // The date range is open-ended (end is null) and formatted with the
                    // recipient's own short date format, not the mandator default.
                    var formattedDate = DateRangeFormatter.FormatDateRange(validFrom, null, new Localization(languageId, mandator.ResourceString).ShortDateOnlyFormat);
                    var context = new NewsContext(headline,title,text, author, formattedDate, validFrom, messageId, affectedUser, userId, mandator.Id, null);

                    var recipient = new MailRecipient()
                    {
                        UserId = affectedUser.UserId,
                        LanguageId = affectedUser.LanguageId
                    };
                    var combiner = new MessagePlaceholderCombiner<INewsContext>(context, new NewsMailFactory(), new Veldabex.BizObjects.ItemBooking.ActionExecutingUser());

                    var sender = new CoordinatedMailSender(subject, context, combiner, messageId);
                    sender.SendEmail(recipient, userId: affectedUser.UserId);
                    // The user is flagged only after SendEmail returns. If sending throws, the
                    // user is not marked, and the loop stops for the remaining rows of this group.
                    lookupUsers[userId] = true;
                }
            }
        }

        /// <summary>
        /// Runs the reminder-settings procedure for one mandator and target group. An empty
        /// mandator id is sent as a typed SQL NULL, and a null or empty group id is sent as 0. Each
        /// filter flag is a one-bit value. The error code returned by GetDataSetRows is not checked
        /// here, so callers get whatever the first result table holds.
        /// </summary>
        private static DataTable GetEMailReminderSettings(Guid mandantId, string sZielgruppeID, bool filterRemindAppointment, bool filterRemindForumASAP, bool filterRemindForumDaily, bool filterRemindNews)
        {
            var sqlParams = new List<SqlParameter>();
            sqlParams.Add(!mandantId.Equals(Guid.Empty) ? new SqlParameter("@mandator_id", mandantId) : new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier));
            // Convert.ToInt32 throws on text that is not a number, so any non-empty group id
            // passed in must be a plain integer string.
            sqlParams.Add(String.IsNullOrEmpty(sZielgruppeID) ? new SqlParameter("@intTargetGroup", SqlDbType.Int) { Value = 0 } : new SqlParameter("@intTargetGroup", Convert.ToInt32(sZielgruppeID)));
            sqlParams.Add(new SqlParameter("@filterRemindAppointment", SqlDbType.Bit, 1) { Value = filterRemindAppointment });
            sqlParams.Add(new SqlParameter("@filterRemindForumASAP", SqlDbType.Bit, 1) { Value = filterRemindForumASAP });
            sqlParams.Add(new SqlParameter("@filterRemindForumDaily", SqlDbType.Bit, 1) { Value = filterRemindForumDaily });
            sqlParams.Add(new SqlParameter("@filterRemindNews", SqlDbType.Bit, 1) { Value = filterRemindNews });

            var db = new DbAccess();
            try
            {
                DataSet dsResult;
                db.GetDataSetRows(out dsResult, "sp_GetUserEMailReminderSettings", sqlParams);
                return dsResult.Tables[0];
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Removes all unsent reminder mails
        /// </summary>
        /// <param name="maessageId">If of the message the reminders related to</param>
        public static void RemoveUnsentReminderEmails(Guid messageId)
        {
            using (var db = new DbAccess())
            {
                // The procedure's return code is discarded, so a failed removal is not reported to
                // the caller.
                db.Execute("sp_RemoveUnsentRemindersForMessage",
                    new List<SqlParameter>
                    {
                        new SqlParameter("@messageId",SqlDbType.UniqueIdentifier){Value=messageId}
                    });
            }
        }

    }
}
