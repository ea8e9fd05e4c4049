/*
 * Reads and writes generic content objects, distinguished by an ObjectType number, through stored
 * procedures: a paged list, single rows, saving, soft and physical deletion, and creating or
 * removing temporary versions. Each static method opens its own DbAccess and closes it in a
 * finally block or a using block, so no connection is shared between calls. The methods report
 * failure in different ways: GetObjects, DeleteObject and DeleteObjectPhysical throw
 * DatabaseException on a non-zero procedure result, ChangeObject logs and returns -1, and
 * CreateTempVersion returns a failed Result. MapRowToObject turns a row from these procedures into
 * an ObjectModel using the names held in Columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.Constants.Database;
using Object = Veldabex.Core.DTO.Object;

namespace Veldabex.BizObjects
{
	/// <summary>
	/// The instance methods serve IObjectData, while the static methods are called directly on the
	/// class.
	/// </summary>
	public class BOObjects : IObjectData
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(BOObjects));

		/// <summary>
		/// Result-set column names read by MapRowToObject; a procedure that renames a column makes
		/// that field fall back to its default.
		/// </summary>
		public static class Columns
		{
			public static readonly string Id = "id";
			public static readonly string Title = "title";
			public static readonly string TitleForLearners = "titleForLearners";
			public static readonly string TitleForLearnersAdmin = "titleForLearnersAdmin";
			public static readonly string Description = "description";
			public static readonly string MandatorId = "mandator_id";
			public static readonly string CreatedBy = "createdBy";
			public static readonly string CreatedDate = "created";
			public static readonly string ModifiedBy = "modifiedBy";
			public static readonly string ModifiedDate = "modified";
			public static readonly string LastModifiedBy = "lastModifiedBy";
			public static readonly string LastModifiedDate = "lastModified";
			public static readonly string Version = "version";
			public static readonly string DeletedBy = "deletedBy";
			public static readonly string DeletedByUserId = "deletedBy_user_id";
			public static readonly string DeletedDate = "deleted";
			public static readonly string MandatorName = "mandator_name";
		}

		/// <summary>
		/// These numbers are what reach the procedures, so renumbering a member changes which
		/// database rows are read or saved.
		/// </summary>
		public enum ObjectType
		{
			None = 0,
			Qualification = 1,
			MainFocus = 2,
			ProtocolType = 3,
			TrainingAgendaSubject = 4,
			TrainingAgendaContent = 5,
			TrainingAgendaLearningTarget = 6,
			TrainingAgendaSkill = 7,
			ExternalItemCategory = 8,
			Chat = 9,
		}
		[Serializable]
		public enum SortSpec
		{
			Undef = -1,
			TitleAsc,
			TitleDesc,
			ModifiedAsc,
			ModifiedDesc,
			DescriptionAsc,
			DescriptionDesc
		}

		/// <summary>
		/// Passing null or -1 as recordsPerPage sends NULL, which the procedure may treat as no
		/// paging; empty search strings are also sent as NULL so they act as "no filter".
		/// </summary>
		public static DataTable GetObjects(ObjectType objectType, Guid? mandator_id, SortSpec sortOrder, string globalSearchValue, string filterModifiedBy, int? recordsPerPage, int cursorPos, ref int maxRecordsInDatabase)
		{
			// InputOutput sends the caller's count as input and lets the procedure write the total
			// back.
			var param_maxRecordsInDatabase = new SqlParameter("@maxRecordsInDatabase", maxRecordsInDatabase)
			{
				Direction = ParameterDirection.InputOutput
			};
			// For recordsPerPage, null and -1 both become null, while for example 20 passes
			// through as 20.
			var paramss = new List<SqlParameter>()
			{ new SqlParameter("@objectType", SqlDbType.Int){Value = (int)objectType},
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier){Value = mandator_id },
				new SqlParameter("@sortOrder", SqlDbType.Int){Value = (int)sortOrder},
				new SqlParameter("@globalSearch", globalSearchValue){Value = (globalSearchValue == string.Empty ? null : globalSearchValue)},
				new SqlParameter("@filterModifiedBy", SqlDbType.NVarChar){Value = (filterModifiedBy == string.Empty ? null : filterModifiedBy)},
				new SqlParameter("@cursorPos", SqlDbType.Int){Value = cursorPos},
				new SqlParameter("@recordsPerPage", SqlDbType.BigInt){Value = (recordsPerPage ?? -1) == -1 ? null : recordsPerPage},
				param_maxRecordsInDatabase,
			};
			using (var dbA = new DbAccess())
			{
				DataSet ds;
				var retVal = dbA.GetDataSetRows(out ds, "sp_GetObjects", paramss);

				// A non-zero procedure status throws, so a caller never receives a table from a
				// failed call.
				if (retVal != 0)
				{
					throw new DatabaseException("sp_GetObjects", retVal);
				}

				// The count is reset first and only read from the output parameter when the page
				// has rows, so an empty page always reports zero.
				maxRecordsInDatabase = 0;

				if (ds != null && ds.Tables.Count > 0)
				{
					if (ds.Tables[0].Rows.Count > 0)
					{
						// The value 0 is passed to GetInt as its fallback when the output value
						// cannot be read.
						maxRecordsInDatabase = WELRODOR.Utils.CommonHelper.GetInt(param_maxRecordsInDatabase.Value, 0);
					}

					return ds.Tables[0];
				}
			}

			// Null is returned when the procedure yields no table at all, distinct from an empty
			// table.
			return null;
		}

		/// <summary>
		/// Only the first row is returned, and the connection is closed in finally even when the
		/// read throws.
		/// </summary>
		public static DataRow GetObject(Guid id, int? version = null)
		{
			var param = new List<SqlParameter>();
			param.Add(new SqlParameter("@id", id));
			param.Add(new SqlParameter("@version", version));
			var ca = new DbAccess();
			try
			{
				// Throws if the procedure returns no table; a null version is sent to ask for the
				// current one.
				var t = ca.GetDataSetRows("sp_GetObject", param).Tables[0];
				if (t.Rows.Count > 0)
					return t.Rows[0];
			}
			finally
			{
				ca.CloseConnection();
			}
			return null;
		}
		
		/// <summary>
		/// Returns 0 on success and -1 on any failure; mainVersion is then 0 and the error is only
		/// logged, not rethrown.
		/// </summary>
		public static int ChangeObject(ObjectType objectType, ref Guid? id, Guid mandator_id, string title, string titleForLearners, string description,
			AppUser currentUser, out int mainVersion)
		{
			// A null or empty id means a new object is created and the generated id is written
			// back through the ref parameter.
			var creation = !id.HasValue || (id.Value == Guid.Empty);
			
			// InputOutput carries the existing id in for an update and the generated id out for a
			// creation.
			var paramId = new SqlParameter("@id", SqlDbType.UniqueIdentifier)
			{
				Direction = ParameterDirection.InputOutput,
				Value = (!creation ? id : null),
			};
			
			var paramMainVersion = new SqlParameter("@mainVersion", SqlDbType.Int)
			{
				Direction = ParameterDirection.Output,
			};
			var param = new List<SqlParameter>
			{
				new SqlParameter("@objectType_id", objectType),
				new SqlParameter("@mandatorId", mandator_id),
				new SqlParameter("@title", title),
				new SqlParameter("@titleForLearners", titleForLearners),
				new SqlParameter("@description", description),
				new SqlParameter("@current_user_id", SqlDbType.Int){Value = currentUser.UserId},
				paramMainVersion,
				paramId,
			};
			// Starts at -1 so that the value is already -1 when Execute throws before assigning
			// it.
			var val = -1;
			var dbA = new DbAccess();
			try
			{
				val = dbA.Execute("sp_SaveObject", param);
				if (val != 0)
				{
					// This throw is caught by the catch below, so callers see -1 instead of an
					// exception.
					throw new DatabaseException("sp_SaveObject", val);
				}

				if (creation)
				{
					// Unboxing DBNull into Guid? throws, and that also lands in the catch and
					// returns -1.
					id = (Guid?) paramId.Value;
				}
				// The int cast throws if the procedure left the output as DBNull, which again
				// yields -1.
				mainVersion = (int)paramMainVersion.Value;
			}
			catch (Exception ex)
			{
				log.Error("Error saving object " + ex);
				mainVersion = 0;
				val = -1;
			}
			finally
			{
				dbA.CloseConnection();
			}

			return val;
		}

		/// <summary>
		/// Deletes a row through the procedure and passes the acting user's id, unlike
		/// DeleteObjectPhysical.
		/// </summary>
		public static bool DeleteObject(Guid id, AppUser currentUser)
		{
			var param = new List<SqlParameter>();
			param.Add(new SqlParameter("@id", id));
			param.Add(new SqlParameter("@current_user_id", SqlDbType.Int){Value = currentUser.UserId});
			var val = -1;
			var dbA = new DbAccess();
			try
			{
				// Unlike ChangeObject, a non-zero return here throws, so the false result is never
				// actually returned.
				val = dbA.Execute("sp_DeleteObject", param);
				if (val != 0)
				{
					throw new DatabaseException("sp_DeleteObject", val);
				}
			}
			finally
			{
				dbA.CloseConnection();
			}
			return val == 0;
		}
		/// <summary>
		/// Takes no user and returns nothing; success is shown only by the absence of a
		/// DatabaseException.
		/// </summary>
		public static void DeleteObjectPhysical(Guid id)
		{
			var param = new List<SqlParameter>();
			param.Add(new SqlParameter("@id", id));
			var val = -1;
			var dbA = new DbAccess();
			try
			{
				val = dbA.Execute("sp_DeleteObjectPhysical", param);
				if (val != 0)
					throw new DatabaseException("sp_DeleteObjectPhysical", val);
			}
			finally
			{
				dbA.CloseConnection();
			}
		}

		/// <summary>
		/// Fills the given model in place when one is passed, otherwise a new one. The third
		/// argument of each GetColumnValue call is its default.
		/// </summary>
		public static ObjectModel MapRowToObject(DataRow row, ObjectModel existingObject = null)
		{
			existingObject = existingObject ?? new ObjectModel();

			existingObject.Id = DbUtil.GetColumnValue(row, Columns.Id, Guid.Empty);
			existingObject.MandatorId = DbUtil.GetColumnValue(row, Columns.MandatorId, Guid.Empty);
			existingObject.Title = DbUtil.GetColumnValue<string>(row, Columns.Title, null);
			// The admin title for learners takes precedence when the result set carries that
			// column.
			if (row.Table.Columns.Contains(Columns.TitleForLearnersAdmin))
			{
				existingObject.TitleForLearners = DbUtil.GetColumnValue<string>(row, Columns.TitleForLearnersAdmin, null);
			}
			else
			{
				existingObject.TitleForLearners = DbUtil.GetColumnValue<string>(row, Columns.TitleForLearners, null);
			}
			
			existingObject.Description = DbUtil.GetColumnValue<string>(row, Columns.Description, null);
			// ModifiedData reads its own fields from the same row.
			existingObject.ModifiedData = new ModifiedData(row);
			existingObject.DeletedBy = DbUtil.GetColumnValue<string>(row, Columns.DeletedBy, null);
			existingObject.DeletedByUserId = DbUtil.GetColumnValue<int?>(row, Columns.DeletedByUserId);
			existingObject.DeletedDate = DbUtil.GetColumnValue<DateTime?>(row, Columns.DeletedDate);
			existingObject.Version = DbUtil.GetColumnValue(row, Columns.Version, 0);

			// Clears change tracking so the freshly loaded values do not count as edits.
			existingObject.ResetChanges();

			return existingObject;
		}

		/// <summary>
		/// SQL errors are logged and returned as a failed Result, and so is a non-zero status.
		/// Exceptions of any other type are not caught here and propagate to the caller.
		/// </summary>
		public Result<Object> CreateTempVersion(Object obj, int currentUserId)
		{
			var storedProcName = "sp_CreateObjectTempVersion";
			// The current version goes in, and the procedure may write a new one back through the
			// same parameter.
			var sqlParameterVersion = new SqlParameter
			{
				ParameterName = "version",
				SqlDbType = SqlDbType.Int,
				Value = obj.Version,
				Direction = ParameterDirection.InputOutput,
			};
			var parameters = new List<SqlParameter>
				{
					new SqlParameter
					{
						ParameterName = "id",
						SqlDbType = SqlDbType.UniqueIdentifier,
						Value = obj.Id,
					},
					new SqlParameter
					{
						ParameterName = "mandator_id",
						SqlDbType = SqlDbType.UniqueIdentifier,
						Value = obj.MandatorId,
					},
					new SqlParameter("@objectType_id", obj.ObjectType),
					new SqlParameter("@title", obj.Title),
					new SqlParameter("@titleForLearners", obj.TitleForLearners),
					new SqlParameter("@description", obj.Description),
					new SqlParameter("@current_user_id", SqlDbType.Int){ Value = currentUserId},
					sqlParameterVersion,
				};

			// Disposing DbAccess at the end of the using block stands in for the explicit
			// CloseConnection used by the static methods.
			using (var dbA = new DbAccess())
			{
				int retVal;
				try
				{
					retVal = dbA.Execute(storedProcName, parameters);
				}
				catch (SqlException e)
				{
					log.Error("Exception executing " + storedProcName + " " + e);
					return Result.Fail<Object>(string.Format("SqlException occurred calling {0}, check the log for details.", storedProcName));
				}

				if (retVal != 0)
				{
					return Result.Fail<Object>(string.Format("Call to {0} failed with return value {1}", storedProcName, retVal));
				}
			}

			// Update Version from response
			if (sqlParameterVersion.Value != DBNull.Value)
			{
				// Parsing the string form accepts whatever numeric type the driver returns for the
				// output.
				obj.Version = int.Parse(sqlParameterVersion.Value.ToString());
			}

			return Result.Ok(obj);
		}

		/// <summary>
		/// Reads through Dapper with the anonymous object; the SqlParameter list built above is not
		/// passed to the query.
		/// </summary>
		public ObjectModel GetObject(Guid id, int version, AppUser appUser)
		{
			var param = new List<SqlParameter>();
			param.Add(new SqlParameter("@id", id));
			param.Add(new SqlParameter("@version", version));
			using (var connection = Database.CreateConnection())
			{
				connection.Open();
				// Yields null when the procedure returns no row; columns map to ObjectModel
				// properties by name.
				return connection.QueryFirstOrDefault<ObjectModel>(
					"sp_GetObject",
					new
					{
						id,
						version,
					},
					commandTimeout: Database.CommandTimeout,
					commandType: CommandType.StoredProcedure
				);
			}
		}

		/// <summary>
		/// Passes the objects table and its "id" key column to the shared helper and keeps only its
		/// Success flag.
		/// </summary>
		public bool RemoveTempVersion(Guid id, int version)
		{
			var drResult = DbVersionData.DeleteTempVersion(id, version, TableConstants.Objects, "id");
			return drResult.Success;
		}
	}
}
