using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
	/// <summary>
	/// Loading, temp versions and read notifications are instance methods; list selection, status
	/// and access checks are static.
	/// </summary>
	public sealed class BODocuments : IDocumentData
	{
		/// <summary>
		/// Get a document by foldername
		/// </summary>
		public DocumentModel GetDocument(string folderName, Guid mandator_id, int user_id)
		{
			// The id is passed as null, so the stored procedure gets only the folder name to look
			// up by.
			return GetDocument(null, folderName, mandator_id, user_id);
		}

		/// <summary>
		/// Get a document by id
		/// </summary>
		public DocumentModel GetDocument(Guid? id, Guid mandator_id, int user_id)
		{
			// The folder name is passed as null and the version left unset, so the lookup is by id
			// alone.
			return GetDocument(id, null, mandator_id, user_id);
		}

		/// <summary>
		/// Get document
		/// </summary>
		public DocumentModel GetDocument(Guid? id, string folderName, Guid mandator_id, int current_user_id, int? version = null)
		{
			const string sp = "sp_GetDocument";

			using (IDbConnection sqlConnection = Database.CreateConnection())
			{
				sqlConnection.Open();

				// return the resulting single item
				return sqlConnection.QueryFirstOrDefault<DocumentModel>(sp, new
				{
					id,
					current_user_id,
					folderName,
					mandator_id,
					version
				},
				null, Database.CommandTimeout, CommandType.StoredProcedure);
			}
		}

		public Result<Core.DTO.Document> CreateTempVersion(Core.DTO.Document document)
		{
			const string sp = "sp_CreateDocumentTempVersion";
			// InputOutput sends the caller's version and receives the version the procedure
			// assigns to the temp copy.
			var versionParameter = new SqlParameter("version", SqlDbType.Int) { Value = document.Version, Direction = ParameterDirection.InputOutput };
			var sqlParameter = new List<SqlParameter> {
				new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = document.Id },
				new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = document.MandatorId },
				new SqlParameter("folderName", SqlDbType.NVarChar) { Value = document.FolderName },
				new SqlParameter("href", SqlDbType.NVarChar) { Value = document.Href },
				new SqlParameter("weight", SqlDbType.Int) { Value = document.Weight },
				new SqlParameter("importedDate", SqlDbType.DateTime) { Value = document.ImportedDate },
				new SqlParameter("importedBy_user_id", SqlDbType.Int) { Value = document.ImportedByUserId },
				new SqlParameter("readConfirmation", SqlDbType.Bit) { Value = document.ReadConfirmation },
				new SqlParameter("emailAddresses", SqlDbType.NVarChar) { Value = document.EmailAddresses },
				new SqlParameter("sendReadConfirmationMail", SqlDbType.Bit) { Value = document.SendReadConfirmationMail }
			};

			sqlParameter.Add(versionParameter);

			using (DbAccess dbAccess = new DbAccess())
			{
				int retVal;
				try
				{
					retVal = dbAccess.Execute(sp, sqlParameter);
				}
				catch (SqlException)
				{
					// Only SqlException becomes a failed result; any other exception reaches the
					// caller.
					return Result.Fail<Core.DTO.Document>($"SqlException occurred calling {sp}, check the log for details.");
				}

				// Any non-zero return value counts as failure. Both early returns leave
				// document.Version unchanged.
				if (retVal != 0)
					return Result.Fail<Core.DTO.Document>($"Call to {sp} failed with return value {retVal}");
			}

			// A DBNull output keeps the version the caller passed in.
			if (versionParameter != null && versionParameter.Value != DBNull.Value)
				document.Version = int.Parse(versionParameter.Value.ToString());

			// The same document instance is returned, now carrying the new version.
			return Result.Ok<Core.DTO.Document>(document);
		}

		public bool RemoveTempVersion(Guid id, int version)
		{
			return DbVersionData.DeleteTempVersion(id, version, "tblDocuments", "id").Success;
		}

		/// <summary>
		/// This enumeration specifies in which mode the selection processes are executed.
		/// </summary>
		public enum SelectionMode
		{
			/// <summary>
			/// The selection list is used in "edit" mode
			/// </summary>
			Edit,
			/// <summary>
			/// The selection list is used in "import" mode
			/// </summary>
			Import,
			/// <summary>
			/// The selection list is used in "remove" mode
			/// </summary>
			Remove
		}

		/// <summary>
		/// Retrieve a list of documents from the database (only view) or retrieve only all missing documents from the database
		/// (import mode) or retrieve only orphaned documents from the database (remove mode) that fulfil the given criteria.
		/// </summary>
		/// <param name="appUser">the BizObject's application user object (necessary for authentication)</param>
		/// <param name="mode">the selection mode (view, import or remove)</param>
		/// <param name="filterGlobal">filter global</param>
		/// <param name="filterImportedBy">filter for import from user which can be blank, a user name or wildcards as described in <see
		/// cref="BOLibrary.GetQuerySearchPattern"/></param>
		/// <param name="filterImportedDate">filter for the last day of import</param>
		/// <param name="sortOrder">sort order of the resulting records</param>
		/// <param name="cursorPos">in view mode, start position of the resulting (window) list</param>
		/// <param name="maxRecords">in view mode, length of the resulting (window) list</param>
		/// <param name="maxRecordsInDatabase">informs about the total count of records satisfying the filter criteria</param>
		/// <returns>the resulting data table containing the list of filtered and sorted document records</returns>
		public static DataTable Select(AppUser appUser, SelectionMode mode, string filterGlobal, string filterImportedBy, DateTime? filterImportedDate, BOLibrary.SortSpec sortOrder, int cursorPos, int maxRecords, ref int maxRecordsInDatabase)
		{
			// Any value other than Import or Remove falls through to the Edit path.
			switch (mode)
			{
				case SelectionMode.Edit:
				default:
					return SelectFromDatabase(appUser, sortOrder, cursorPos, maxRecords, ref maxRecordsInDatabase, filterGlobal, filterImportedBy, filterImportedDate);
				case SelectionMode.Import:
				case SelectionMode.Remove:
					// get documents data from database (all of them by paging from 0 to int.MaxValue)
					// a union with the resulting records from the displaying the file system needed
					// => why: some records could be missing in the database (if a file was inserted/updated via other tools e.g. WINSCP
					// but the missing ones are visible and shown with this union ;-)
					var temp_List = SelectFromDatabase(appUser, sortOrder, 0, int.MaxValue, ref maxRecordsInDatabase, null, null, null, true, false);

					// Import and Remove share the same database read; only this flag to
					// SelectFromFileSystem tells them apart.
					bool slideOut = (mode == SelectionMode.Remove);

					// The count set by the database call is overwritten through out, so the caller
					// sees the total after the file-system merge, filtering and paging.
					return BOLibrary.SelectFromFileSystem(appUser, temp_List,
						BOLibrary.LibraryType.Documents, sortOrder, cursorPos, maxRecords, out maxRecordsInDatabase,
						filterGlobal, filterImportedBy, filterImportedDate, appUser.MandantId, slideOut);
			}
		}

		/// <summary>
		/// Retrieve a list of documents from the database that fulfil the given criteria.
		/// </summary>
		/// <param name="appUser">the BizObject's application user object (necessary for authentication)</param>
		/// <param name="sortOrder">sort order of the resulting records</param>
		/// <param name="cursorPos">in view mode, start position of the resulting (window) list</param>
		/// <param name="recordsPerPage">in view mode, length of the resulting (window) list</param>
		/// <param name="recordsInDatabase">informs about the total count of records satisfying the filter criteria</param>
		/// <param name="filterGlobal">filter global</param>
		/// <param name="filterImportedBy">filter for import from user which can be blank, a user name or wildcards as described in <see
		/// cref="BOLibrary.GetQuerySearchPattern"/></param>
		/// <param name="filterImportedDate">filter for the last day of import</param>
		/// <param name="selectForImport">true when selecting documents for import (in the "missing files" list), otherwise false</param>
		/// <param name="getCurrentUserOuPermission">true to select all documents, false to select only documents belonging to the current 
		/// user's business unit</param>
		/// <returns>the resulting data table containing the list of filtered and sorted document records</returns>
		static private DataTable SelectFromDatabase(AppUser appUser, BOLibrary.SortSpec sortOrder, int cursorPos, int recordsPerPage, ref int recordsInDatabase,
			string filterGlobal, string filterImportedBy, DateTime? filterImportedDate, bool selectForImport = false, bool getCurrentUserOuPermission = true)
		{
			// Checked first because the mandator, the user id and the OU function right all come
			// from appUser.
			if (appUser == null) throw new ArgumentNullException("appUser");

			// Solves DB problem with wildcards
			filterGlobal = Database.GetSearchFilter(filterGlobal);
			// general search filter, send two search patterns (e.g. "abc* -xyz" will be split to "abc%" and "%xyz")
			var tempilterImportedBy = DbUtil.SplitSeachPattern(filterImportedBy, true);

			const string sp = "sp_GetDocuments";

			// In the two importedBy parameters the object initializer replaces the constructor
			// value, so the split patterns are sent, not the raw filter text.
			var sqlParameterList = new List<SqlParameter> {
				new SqlParameter("@mandator_id", appUser.MandantId),
				new SqlParameter("@sortOrder", (int)sortOrder),
				new SqlParameter("@cursorPos", cursorPos),
				new SqlParameter("@recordsPerPage", recordsPerPage),
				new SqlParameter("@selectForImport", SqlDbType.Bit) { Value = selectForImport },
				new SqlParameter("@importedByPattern1", filterImportedBy) { Value = tempilterImportedBy.Item1 },
				new SqlParameter("@importedByPattern2", filterImportedBy) { Value = tempilterImportedBy.Item2 },
				new SqlParameter("@getCurrentUserOuPermission", SqlDbType.Bit) { Value = getCurrentUserOuPermission }
			};

			// return value
			var parm_recordsInDatabase = new SqlParameter("@recordsInDatabase", SqlDbType.Int)
			{ Direction = ParameterDirection.Output };
			// This output is read only after GetDataSetRows has run, when its value is available.
			sqlParameterList.Add(parm_recordsInDatabase);

			// filter #1
			if (!string.IsNullOrEmpty(filterGlobal))
			{
				// The parameter is left out entirely when the filter is empty, so the procedure
				// has to accept it as missing.
				sqlParameterList.Add(new SqlParameter("@filterGlobal", filterGlobal));
			}

			// filter #2
			if (filterImportedDate != null)
			{
				sqlParameterList.Add(new SqlParameter("@filterImportedDate", filterImportedDate.Value));
			}

			// a few more parameters...
			sqlParameterList.Add(new SqlParameter("@currentUserId", appUser.UserId));
			// bool.GetHashCode returns 1 for true and 0 for false, so the right is sent as an int
			// flag.
			sqlParameterList.Add(new SqlParameter("@hasFullItemRight", appUser.HasFunction(Function.OUItems).GetHashCode()));

			// start query
			using (DbAccess dbAccess = new DbAccess())
			{
				var ds = dbAccess.GetDataSetRows(sp, sqlParameterList);
				recordsInDatabase = Convert.ToInt32(parm_recordsInDatabase.Value);

				// null is returned when the procedure yields no result table, so callers must
				// handle it.
				if (ds != null && ds.Tables.Count > 0)
					return ds.Tables[0];
			}
			return null;
		}

		/// <summary>
		/// Get just the status of a particular document (whether the document is readable for the current user or not)
		/// </summary>
		/// <param name="userId">The user, for which the readability is tested</param>
		/// <param name="documentId">identifier of the document that is to be determined readable or unreadable</param>
		/// <returns>
		/// a structured holder containing two elements (that make up the operation's return value):
		/// <list type="bullet">
		///		<item><description>accessibility information (whether the given user has read permission or not)</description></item>
		///		<item><description>user name</description></item>
		/// </list>
		/// </returns>
		static public DocumentStatusAndReadConfirmationData GetDocumentStatusAndReadConfirmationData(int userId, Guid documentId)
		{
			string statement = "sp_GetDocumentStatusAndReadConfirmation";

			using (IDbConnection sqlConnection = Database.CreateConnection())
			{
				sqlConnection.Open();

				// execute the database query
				return sqlConnection.Query<DocumentStatusAndReadConfirmationData>(statement, new { userId, documentId }, null, true, Database.CommandTimeout, CommandType.StoredProcedure).FirstOrDefault();
			}
		}

		/// <summary>
		/// Determines wether a document with a specified import path is accessible to a specified user
		/// </summary>
		/// <param name="importFolder">the import path</param>
		/// <param name="mandatorId">the requesting user's mandator id</param>
		/// <param name="userId">the requesting user's id</param>
		/// <param name="isAccessible">output: true, if the document is accessible</param>
		/// <returns>the document id, if the document was found in the database; otherwise null</returns>
		static public Guid? GetDocumentAccessibileByImportPathAndUser(string importFolder, Guid mandatorId, int userId, out bool isAccessible)
		{
			// With no matching row the result is null and isAccessible stays false; when several
			// rows match, only the first is read.
			isAccessible = false;
			Guid? documentId = null;

			// prepare sql parameters
			var sqlParameterList = new List<SqlParameter> {
				new SqlParameter("@importPath", SqlDbType.NVarChar, 255) { Value = importFolder },
				new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
				new SqlParameter("@userId", SqlDbType.Int) { Value = userId }
			};

			// start query
			using (var dataAccess = new DbAccess())
			{
				// get the sql table
				using (var dataReader = dataAccess.GetDataRows("sp_GetDocumentAccessibilityByImportPathAndUser", sqlParameterList))
				{
					if (dataReader.Read())
					{
						// read the output columns
						documentId = dataReader.GetGuid(dataReader.GetOrdinal("id"));
						isAccessible = dataReader.GetBoolean(dataReader.GetOrdinal("isAccessible"));
					}
				}
			}
			return documentId;
		}

		#region Read Confirmation

		/// <summary>
		/// One static logger is shared by all instances and used by the read-confirmation code.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(BODocuments));

		/// <summary>
		/// Sends an email notification to the selected email-recipients
		/// </summary>
		/// <param name="mandatorId">mandator id of the current mandator</param>
		/// <param name="userId">user id of the current user</param>
		/// <param name="language">the user's language</param>
		/// <param name="documentId">the id of the document to send the notification for</param>
		/// <returns>true, if successful, otherwise false</returns>
		public Result SendDocumentReadNotification(Guid mandatorId, int userId, int language, Guid documentId)
		{
			// Every early exit and the catch return Result.Ok with false and a reason text, never
			// Result.Fail, so callers must test the flag rather than the result kind.
			try
			{
				var document = this.GetDocument(documentId, mandatorId, userId);

				if (document == null)
				{
					return Result.Ok(false, "no document found");
				}

				// The checks run in this order, and the first one that fails decides the reason
				// text returned.
				if (!document.ReadConfirmation)
				{
					return Result.Ok(false, "no read confirmation checked");
				}

				if (!document.SendReadConfirmationMail)
				{
					return Result.Ok(false, "no sending read confirmation notification checked");
				}

				if (string.IsNullOrEmpty(document.EmailAddresses))
				{
					return Result.Ok(false, "no email addresses found");
				}

				// This key picks the mail sender from the factory, so it must match a notification
				// the factory knows.
				string notificationIds = "LearnerDesktop.Document.ReadConfirmation";

				// Any exception thrown while reading these columns is caught below and reported as
				// a false result with its message.
				DataRow executingUserRow = BOUser.Select(userId);
				ExecutingUser executingUser = new ExecutingUser(Convert.ToInt32(executingUserRow["intUserCn"]),
								executingUserRow["descUserCn"].ToString(),
								executingUserRow["Nachname"].ToString(),
								executingUserRow["Vorname"].ToString(),
								Convert.ToInt32(executingUserRow["Language_ID"]),
								String.Empty,
								CommonHelper.GetGuid(executingUserRow["mandator_id"]));

				DocumentMailContext mailContext = new DocumentMailContext(document.TitleForLearners, documentId, executingUser);

				DocumentMailFactory mailFactory = new DocumentMailFactory();
				IMailSender mailSender = mailFactory.GetMailSender(notificationIds, mailContext);
				Mandator mandator = BOMandator.GetMandator(mandatorId);
				// The mail language is the mandator's default, not a language taken from the
				// executing user's row.
				MailRecipient mailRecipient = new MailRecipient { LanguageId = mandator.DefaultLanguageId };

				return mailSender.SendEmail(mailRecipient, null, null, null, null, null);
			}
			catch (Exception ex)
			{
				log.Error(ex);

				return Result.Ok(false, ex.Message);
			}
		}
		#endregion
	}
}
