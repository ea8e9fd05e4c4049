/*
 * Reads and writes protocol type records through stored procedures, and each method opens its own
 * DbAccess in a using block. Results become rows, tables, id/title pairs or models. Failures are
 * mostly raised as DatabaseException. GetAssignedProtocolType returns null instead, and
 * IsMandatoryMainFocusForTraining returns false. MapDataRowToObject turns a protocol type row into
 * a ProtocolTypeModel. ViewComparer compares models by their title fields and seven protocol
 * settings.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Comparers.ObjectComparer;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Model;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
	public class BOProtocolTypes
	{
		/// <summary>
		/// Column names that MapDataRowToObject reads from result rows. They have to match the
		/// names the procedures return.
		/// </summary>
		public static class Columns
		{
			public static readonly string DisplayCompetencies = "displayCompetencies";
			public static readonly string MethodEntryRequired = "methodEntryRequired";
			public static readonly string MediaEntryRequired = "mediaEntryRequired";
			public static readonly string ManualAgendaPointScorable = "manualAgendaPointScorable";
			public static readonly string MandatoryMainFocus = "mandatoryMainFocus";
			public static readonly string Pattern = "pattern";
			public static readonly string AgendaRequired = "agendaRequired";
		}


		/// <summary>
		/// An empty or unreadable result throws DatabaseException, and more than one row makes
		/// Single throw InvalidOperationException. mainVersion and isDeleted are passed on as
		/// given.
		/// </summary>
		public static DataRow Get(Guid id, int? mainVersion = null, bool isDeleted = false)
		{
			string spName = "sp_GetProtocolTypeById";

			DataSet ds;
			int success;
			using (var dbAccess = new DbAccess())
			{
				success = dbAccess.GetDataSetRows(out ds, spName, new List<SqlParameter>
				{
					new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
					new SqlParameter("@mainVersion", SqlDbType.Int) { Value = mainVersion },
					new SqlParameter("@isDeleted", SqlDbType.Bit) { Value = isDeleted }
				});
			}

			var rows = DbUtil.ExtractDataRows(ds, success);
			if (rows == null || rows.Count == 0)
			{
				throw new DatabaseException("No row returned", spName, success);
			}

			return rows.Single();
		}

		public static void Create(ProtocolTypeModel model, int userId)
		{
			var spName = "sp_CreateProtocolType";

			var outputMainVersionParam = new SqlParameter("@mainVersion", SqlDbType.Int) { Direction = ParameterDirection.Output };
			var parameters = new List<SqlParameter>
			{
				new SqlParameter("@Id", SqlDbType.UniqueIdentifier) { Value = model.Id },
				new SqlParameter("@displayCompetencies", SqlDbType.Bit) { Value = model.DisplayCompetencies },
				new SqlParameter("@methodEntryRequired", SqlDbType.Bit) { Value = model.MethodEntryRequired },
				new SqlParameter("@mediaEntryRequired", SqlDbType.Bit) { Value = model.MediaEntryRequired },
				new SqlParameter("@manualAgendaPointScorable", SqlDbType.Bit) { Value = model.ManualAgendaPointScorable },
				new SqlParameter("@mandatoryMainFocus", SqlDbType.Bit) { Value = model.MandatoryMainFocus },
				new SqlParameter("@pattern", SqlDbType.NVarChar) { Value = model.Pattern },
				new SqlParameter("@agendaRequired", SqlDbType.Bit) { Value = model.AgendaRequired },
				new SqlParameter("@userId", SqlDbType.Int) { Value = userId }
			};
			parameters.Add(outputMainVersionParam);

			using (var dbAccess = new DbAccess())
			{
				int result = dbAccess.Execute(spName, parameters);
				if (result != 0)
				{
					throw new DatabaseException(spName, result);
				}

				model.MainVersion = (int)outputMainVersionParam.Value;
			}
		}

		/// <summary>
		/// Same parameters and output handling as Create. model.MainVersion receives the version
		/// that the save procedure reports.
		/// </summary>
		public static void Save(ProtocolTypeModel model, int userId)
		{
			var spName = "sp_SaveProtocolType";

			var outputMainVersionParam = new SqlParameter("@mainVersion", SqlDbType.Int) { Direction = ParameterDirection.Output };
			var parameters = new List<SqlParameter>
			{
				new SqlParameter("@Id", SqlDbType.UniqueIdentifier) { Value = model.Id },
				new SqlParameter("@displayCompetencies", SqlDbType.Bit) { Value = model.DisplayCompetencies },
				new SqlParameter("@methodEntryRequired", SqlDbType.Bit) { Value = model.MethodEntryRequired },
				new SqlParameter("@mediaEntryRequired", SqlDbType.Bit) { Value = model.MediaEntryRequired },
				new SqlParameter("@manualAgendaPointScorable", SqlDbType.Bit) { Value = model.ManualAgendaPointScorable },
				new SqlParameter("@mandatoryMainFocus", SqlDbType.Bit) { Value = model.MandatoryMainFocus },
				new SqlParameter("@pattern", SqlDbType.NVarChar) { Value = model.Pattern },
				new SqlParameter("@agendaRequired", SqlDbType.Bit) { Value = model.AgendaRequired },
				new SqlParameter("@userId", SqlDbType.Int) { Value = userId }
			};
			parameters.Add(outputMainVersionParam);

			using (var dbAccess = new DbAccess())
			{
				int result = dbAccess.Execute(spName, parameters);
				if (result != 0)
				{
					throw new DatabaseException(spName, result);
				}

				model.MainVersion = (int)outputMainVersionParam.Value;
			}
		}

		/// <summary>
		/// Returns one page of protocol types. Both text filters go through DbUtil.WildcardSearch.
		/// Sorting, page index and page size are passed unchanged, so the procedure does the
		/// paging. totalRecords is taken from the output parameter.
		/// </summary>
		public static DataTable Select(Guid? mandatorId, string globalSearch, string lastModifiedByFilter, string sortField, bool isSortAscending, int pageIndex, int recordsPerpage, out int totalRecords)
		{
			var spName = "sp_SelectProtocolTypes";
			var totalRecordsParam = new SqlParameter("@totalRecords", SqlDbType.Int) { Direction = ParameterDirection.Output };
			var parameters = new List<SqlParameter>
			{
				new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
				new SqlParameter("@globalSearch", SqlDbType.NVarChar) { Value = DbUtil.WildcardSearch(globalSearch, true, true, true)},
				new SqlParameter("@lastModifiedByFilter", SqlDbType.NVarChar) { Value = DbUtil.WildcardSearch(lastModifiedByFilter, true, true, true) },
				new SqlParameter("@sortField", SqlDbType.NVarChar) { Value = sortField },
				new SqlParameter("@sortAsc", SqlDbType.Bit) { Value = isSortAscending },
				new SqlParameter("@pageIndex", SqlDbType.Int) { Value = pageIndex },
				new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = recordsPerpage }
			};
			parameters.Add(totalRecordsParam);
			using (var dbAccess = new DbAccess())
			{
				DataSet ds;
				int result = dbAccess.GetDataSetRows(out ds, spName, parameters);
				totalRecords = (int)totalRecordsParam.Value;
				// A non-zero return code, a missing DataSet or no table throws. An empty first
				// table is returned as it is.
				if (result != 0 || ds == null || ds.Tables.Count == 0)
				{
					throw new DatabaseException(spName, result);
				}
				return ds.Tables[0];
			}
		}

		/// <summary>
		/// A null mandatorId is sent unchanged. Only an unreadable result throws, and no rows give
		/// an empty list. Pairs keep the order of the rows and use the shared BOObjects id and
		/// title columns.
		/// </summary>
		public static List<KeyValuePair<Guid, string>> SelectIdAndTitles(Guid? mandatorId)
		{
			string spName = "sp_SelectProtocolTypesIdAndTitles";

			DataSet ds;
			int success;
			var parameters = new List<SqlParameter>() {
				new SqlParameter("@mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId }
			};

			using (var dbAccess = new DbAccess())
			{
				success = dbAccess.GetDataSetRows(out ds, spName, parameters);
			}

			var rows = DbUtil.ExtractDataRows(ds, success);
			if (rows == null)
			{
				throw new DatabaseException(spName, success);
			}

			List<KeyValuePair<Guid, string>> result = new List<KeyValuePair<Guid, string>>();
			foreach (var dataRow in rows)
			{
				result.Add(new KeyValuePair<Guid, string>(
					key: DbUtil.GetColumnValue<Guid>(dataRow, BOObjects.Columns.Id),
					value: DbUtil.GetColumnValue<string>(dataRow, BOObjects.Columns.Title)));
			}
			return result;
		}

		/// <summary>
		/// Sends the id list as one parameter built by DbUtil.Param. The returned rows are mapped
		/// to id/title pairs the same way as in SelectIdAndTitles.
		/// </summary>
		public static List<KeyValuePair<Guid, string>> GetProtocolTypesAssignedToTrainingTitles(List<Guid> protocolTypeIds)
		{
			string spName = "sp_SelectProtocolTypesAssignedToTrainingTitles";

			DataSet ds;
			int success;
			using (var dbAccess = new DbAccess())
			{
				success = dbAccess.GetDataSetRows(out ds, spName, new List<SqlParameter>()
				{
					DbUtil.Param("@protocolTypeIds", protocolTypeIds)
				});
			}
			var rows = DbUtil.ExtractDataRows(ds, success);
			if (rows == null)
			{
				throw new DatabaseException(spName, success);
			}

			List<KeyValuePair<Guid, string>> result = new List<KeyValuePair<Guid, string>>();
			foreach (var dataRow in rows)
			{
				result.Add(new KeyValuePair<Guid, string>(
					key: DbUtil.GetColumnValue<Guid>(dataRow, BOObjects.Columns.Id),
					value: DbUtil.GetColumnValue<string>(dataRow, BOObjects.Columns.Title)));
			}
			return result;
		}

		/// <summary>
		/// The answer is carried in the procedure's return value: exactly 1 gives true. Any other
		/// value, including an error code, gives false, and no DatabaseException is thrown for it.
		/// </summary>
		public static bool IsMandatoryMainFocusForTraining(Guid trainingTitleId)
		{
			string spName = "sp_IsMandatoryMainFocusForTraining";

			int success;
			bool mandatoryMainFocus = false;
			using (var dbAccess = new DbAccess())
			{
				success = dbAccess.Execute(spName, new List<SqlParameter>()
				{
					new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId }
				});
			}
			if (success == 1)
			{
				mandatoryMainFocus = true;
			}
			return mandatoryMainFocus;
		}

		/// <summary>
		/// Unlike Get, no rows or an unreadable result give null. Several rows still make Single
		/// throw.
		/// </summary>
		public static DataRow GetAssignedProtocolType(Guid trainingTitleId)
		{
			string spName = "sp_GetAssignedProtocolType";

			DataSet ds;
			int success;
			using (var dbAccess = new DbAccess())
			{
				success = dbAccess.GetDataSetRows(out ds, spName, new List<SqlParameter>()
				{
					new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId }
				});
			}
			var rows = DbUtil.ExtractDataRows(ds, success);
			if (rows == null || rows.Count == 0)
			{
				return null;
			}
			return rows.Single();
		}

		/// <summary>
		/// Sends the ids together with the acting user's id and maps the returned rows from id to
		/// title. The procedure decides which ids come back. A duplicate id in the result makes
		/// ToDictionary throw ArgumentException.
		/// </summary>
		public static Dictionary<Guid, string> DeleteUnassignedProtocolTypes(
			List<Guid> protocolTypeIds, int userIdPerformingDelete)
		{
			string spName = "sp_DeleteProtocolTypesNotAssignedToTrainingTitles";

			List<SqlParameter> parameters = new List<SqlParameter>()
			{
				DbUtil.Param("@protocolTypeIds", protocolTypeIds),
				new SqlParameter("@userIdPerformingDelete", SqlDbType.Int) { Value = userIdPerformingDelete }
			};

			List<DataRow> result;
			using (var dbAccess = new DbAccess())
			{
				int success = dbAccess.GetDataSetRows(out DataSet ds, spName, parameters);
				result = DbUtil.ExtractDataRows(ds, success);
				if (result == null)
					throw new DatabaseException(spName, success);
			}

			return result.ToDictionary(
				keyRow => keyRow.GetColumnValue<Guid>(BOObjects.Columns.Id),
				valRow => valRow.GetColumnValue<string>(BOObjects.Columns.Title));
		}

		/// <summary>
		/// The comparer holds no state, so one instance is shared by every caller of ViewComparer.
		/// </summary>
		static readonly IEqualityComparer<ProtocolTypeModel> ViewModelComparerInstance = new ProtocolTypeModelViewComparer();

		public static IEqualityComparer<ProtocolTypeModel> ViewComparer => ViewModelComparerInstance;

		private sealed class ProtocolTypeModelViewComparer : IEqualityComparer<ProtocolTypeModel>
		{
			/// <summary>
			/// Models are equal only when their runtime types match, their title fields agree under
			/// ObjectModelTitleViewComparer, and all six flags and Pattern are equal. A subclass
			/// instance never equals a base instance that has the same values.
			/// </summary>
			public bool Equals(ProtocolTypeModel x, ProtocolTypeModel y)
			{
				if (ReferenceEquals(x, y)) return true;
				if (ReferenceEquals(x, null)) return false;
				if (ReferenceEquals(y, null)) return false;
				if (x.GetType() != y.GetType()) return false;
				return ObjectModelTitleViewComparer.Equals(x, y)
					&& x.DisplayCompetencies == y.DisplayCompetencies
					&& x.MethodEntryRequired == y.MethodEntryRequired
					&& x.MediaEntryRequired == y.MediaEntryRequired
					&& x.ManualAgendaPointScorable == y.ManualAgendaPointScorable
					&& x.AgendaRequired == y.AgendaRequired
					&& x.MandatoryMainFocus == y.MandatoryMainFocus
					&& ValueEquality.AreStringsEqual(x.Pattern, y.Pattern);
			}

			/// <summary>
			/// Combines the same fields that Equals compares, so equal models hash alike. A field
			/// added to Equals must be added here too. Pattern is hashed with HashString while
			/// Equals uses AreStringsEqual, so the two have to stay consistent.
			/// </summary>
			public int GetHashCode(ProtocolTypeModel obj)
			{
				return HashUtilities.CombineHashCodes(
					ObjectModelTitleViewComparer.GetHashCode(obj), obj.DisplayCompetencies,
					obj.MethodEntryRequired, obj.MediaEntryRequired, obj.ManualAgendaPointScorable,
					obj.AgendaRequired, obj.MandatoryMainFocus, HashUtilities.HashString(obj.Pattern));
			}
		}

		/// <summary>
		/// Expects exactly one result row and throws DatabaseException otherwise. Each flag is true
		/// only when its column holds 1, and a missing value falls back to 0, giving false. Column
		/// names keep the hasEmtpy spelling of the result set.
		/// </summary>
		public static EmptyProtocolTypeRelations GetEmptyProtocolTypeRelations(Guid protocolTypeId)
		{
			string spName = "sp_CheckTrainingAgendaForProtocolTypeValidation";
			List<DataRow> result;
			List<SqlParameter> parameters = new List<SqlParameter>()
			{
				new SqlParameter("@protocolTypeId", SqlDbType.UniqueIdentifier) { Value = protocolTypeId }
			};
			using (var dbAccess = new DbAccess())
			{
				int success = dbAccess.GetDataSetRows(out DataSet ds, spName, parameters);
				result = DbUtil.ExtractDataRows(ds, success);
				if (result == null || result.Count != 1)
				{
					throw new DatabaseException(spName, success);
				}
			}
			return new EmptyProtocolTypeRelations()
			{
				HasEmptyMethod = (result[0].GetColumnValue<int>("hasEmtpyMethod", 0)) == 1,
				HasEmptyMedia = (result[0].GetColumnValue<int>("hasEmtpyMedia", 0)) == 1,
				HasEmptyTarget = (result[0].GetColumnValue<int>("hasEmtpyTarget", 0)) == 1,
			};
		}

		/// <summary>
		/// Fills existingModel when one is given, otherwise a new model, so a caller can refresh an
		/// instance in place. The settings use false as the fallback and Pattern uses an empty
		/// string. BOObjects.MapRowToObject then sets the shared object fields from the same row.
		/// </summary>
		public static ProtocolTypeModel MapDataRowToObject(DataRow row, ProtocolTypeModel existingModel = null)
		{
			ProtocolTypeModel protocolTypeModel = existingModel ?? new ProtocolTypeModel();
			protocolTypeModel.DisplayCompetencies = row.GetColumnValue(Columns.DisplayCompetencies, false);
			protocolTypeModel.ManualAgendaPointScorable = row.GetColumnValue(Columns.ManualAgendaPointScorable, false);
			protocolTypeModel.MediaEntryRequired = row.GetColumnValue(Columns.MediaEntryRequired, false);
			protocolTypeModel.MethodEntryRequired = row.GetColumnValue(Columns.MethodEntryRequired, false);
			protocolTypeModel.MandatoryMainFocus = row.GetColumnValue(Columns.MandatoryMainFocus, false);
			protocolTypeModel.Pattern = row.GetColumnValue(Columns.Pattern, string.Empty);
			protocolTypeModel.AgendaRequired = row.GetColumnValue(Columns.AgendaRequired, false);
			BOObjects.MapRowToObject(row, protocolTypeModel);

			return protocolTypeModel;
		}
	}
}
