/*
 * Reads and writes training event cost records through stored procedures. Every method is static
 * and follows the same pattern: it builds a list of SqlParameter values, opens its own DbAccess,
 * runs one procedure, and closes the connection in a finally block. Write and delete methods turn
 * any nonzero procedure return code into a DatabaseException. The read methods return the first
 * result table, or null when no table comes back. The paged reads also hand a record count back
 * through ref arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;
using Veldabex.BizObjects.Exceptions;
using log4net;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
	public class BOTrainingEventCosts
	{
		#region private fields
		private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType); 
		#endregion
		
		#region public enums
		public enum TrainingEventCostType : int
		{
			General_Trainer = 1,
			General_Room_and_technics = 2,
			General_Room_Costs = 22,
			General_Conference = 3,
			General_Exam = 4,
			General_Cancelation = 5,
			General_Others = 6,
			General_Costs = 7,

			Full_Expenses = 10,
			Full_Travel = 11,

			// Seminarkosten
			Seminar = 12,

			// Stornokosten
			Cancelation = 13,

			Conference_User_1 = 14,
			Conference_User_2 = 15,
			
			Partial_Expenses = 16,
			Partial_Travel = 17,
			
			NoTax_Travel = 18,
			Travel_KM_count = 19,
			Travel_Price_Per_KM = 20,
			Travel_Others = 21
		}
		#endregion

		#region public methods
		/// <summary>
		/// Stores an amount under the key of event, user and cost type; userId may be null. The
		/// same three values identify the row that DeleteTrainingEventCostPhysical removes.
		/// </summary>
		public static void Save(Guid trainingEventId, int? userId, TrainingEventCostType trainingEventCostType, decimal amount)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@trainingEvent_id", trainingEventId));
			parameters.Add(new SqlParameter("@user_id", userId));
			parameters.Add(new SqlParameter("@trainingEventCostType_id", (int)trainingEventCostType));
			parameters.Add(new SqlParameter("@amount", amount));

			DbAccess dbAccess = new DbAccess();
			try
			{
				// A return code of 0 means success; any other code, for example 1, is thrown
				// together with the procedure name so the caller can tell which call failed.
				int ret = dbAccess.Execute("sp_SaveTrainingEventCost", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_SaveTrainingEventCost", ret);
				}
			}
			finally
			{
				// Runs on both the success and the throwing path, so the connection is released
				// even when the DatabaseException above is raised.
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Updates only the amount of one cost row, found by its own Guid id rather than by the
		/// event, user and type key that Save uses.
		/// </summary>
		public static void Change(Guid id, decimal amount)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@id", id));
			parameters.Add(new SqlParameter("@amount", amount));

			DbAccess dbAccess = new DbAccess();
			try
			{
				int ret = dbAccess.Execute("sp_ChangeTrainingEventCostById", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_ChangeTrainingEventCostById", ret);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}
		
		/// <summary>
		/// Matches rows by the same event, user and cost type values that Save writes, so it undoes
		/// one Save call for that combination.
		/// </summary>
		public static void DeleteTrainingEventCostPhysical(Guid trainingEventId, int? userId, TrainingEventCostType trainingEventCostType)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@trainingEvent_id", trainingEventId));
			parameters.Add(new SqlParameter("@user_id", userId));
			parameters.Add(new SqlParameter("@trainingEventCostType_id", (int)trainingEventCostType));

			DbAccess dbAccess = new DbAccess();
			try
			{
				int ret = dbAccess.Execute("sp_DeleteTrainingEventCostPhysical", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_DeleteTrainingEventCostPhysical", ret);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Removes a single cost row by its Guid id, the same id that Change uses.
		/// </summary>
		public static void DeleteTrainingEventCostByIdPhysical(Guid id)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@id", id));

			DbAccess dbAccess = new DbAccess();
			try
			{
				int ret = dbAccess.Execute("sp_DeleteTrainingEventCostByIdPhysical", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_DeleteTrainingEventCostByIdPhysical", ret);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}



		/// <summary>
		/// Removes every cost row that belongs to the given training event, whatever its user or
		/// cost type.
		/// </summary>
		public static void DeleteTrainingEventCostForTrainingEventPhysical(Guid trainingEventId)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@trainingEvent_id", trainingEventId));

			DbAccess dbAccess = new DbAccess();
			try
			{
				int ret = dbAccess.Execute("sp_DeleteTrainingEventCostForTrainingEventPhysical", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_DeleteTrainingEventCostForTrainingEventPhysical", ret);
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// returns trainingeventCosts defaults: trainingEventCostType_id, amount
		/// </summary>
		public static DataTable Select(Guid trainingEventId)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();
			DataSet dataSet = null;

			parameters.Add(new SqlParameter("@trainingEvent_id", trainingEventId));

			// Declared outside the try block so that the finally block can tell whether
			// construction succeeded before it closes the connection.
			DbAccess dbAccess = null;
			try
			{
				dbAccess = new DbAccess();

				int ret = dbAccess.GetDataSetRows(out dataSet, "sp_GetTrainingEventCosts", parameters);
				if (ret != 0)
				{
					throw new DatabaseException("sp_GetTrainingEventCosts", ret);
				}
				// Callers must handle null here: it is returned when the procedure produced no
				// result table.
				if (dataSet.Tables.Count == 0)
				{
					return null;
				}
				else
				{
					return dataSet.Tables[0];
				}
			}
			finally
			{
				if (dbAccess != null)
				{
					dbAccess.CloseConnection();
				}
			}
		}


		public static DataTable GetDepartmentsWithBudget(Guid mandatorId, int? year, int sortOrder, int cursorPos, int? maxRecords, ref int maxRecordsInDatabase)
		{
			List<SqlParameter> parameters = new List<SqlParameter>();
			DataSet dataSet = null;
			SqlParameter parameterRecordsInDatabase;

			parameters.Add(new SqlParameter("@mandator_id", mandatorId));
			parameters.Add(new SqlParameter("@sortOrder", sortOrder));
			parameters.Add(new SqlParameter("@cursorPos", cursorPos));
			// A missing page size or -1 is sent as DBNull. For example, maxRecords = -1 sends
			// DBNull, while maxRecords = 25 sends 25.
			parameters.Add((maxRecords == null || maxRecords == -1) ? new SqlParameter("@recordsPerPage", System.DBNull.Value) : new SqlParameter("@recordsPerPage", maxRecords));
			parameters.Add(new SqlParameter("@year", year));
			parameterRecordsInDatabase = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
			// InputOutput sends the caller's current count and receives the procedure's total back
			// in the same parameter.
			parameterRecordsInDatabase.Direction = ParameterDirection.InputOutput;
			parameters.Add(parameterRecordsInDatabase);

			DbAccess dbAccess = new DbAccess();
			try
			{
				dbAccess.GetDataSetRows(out dataSet, "sp_GetDepartmentsWithBudget", parameters);
				// A DBNull total becomes -1 for the caller. Any other value is cast straight to
				// Int32, so the procedure must return an int there.
				if (!DBNull.Value.Equals(parameterRecordsInDatabase.Value))
				{
					maxRecordsInDatabase = (Int32)parameterRecordsInDatabase.Value;
				}
				else
				{
					maxRecordsInDatabase = -1;
				}
				if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0)
				{
					return dataSet.Tables[0];
				}
				else
				{
					return null;
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Optional filters are handled in two ways. The two id lists always go through
		/// DbUtil.Param, but a null start date, end date or page size is left out of the call
		/// entirely rather than sent as null.
		/// </summary>
		public static DataTable GetTrainingCosts(int currentUserId, Guid mandatorId, List<Guid> orgUnitIds, bool includeOnlyOULeafManagers, List<int> targetGroupIds, DateTime? startDate, DateTime? endDate, int cursorPos, int? recordsPerPage, ref int recordsInDatabase, ref int costSummary) 
		{
			List<SqlParameter> parameters = new List<SqlParameter>();

			parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
			parameters.Add(new SqlParameter("@mandator_id", mandatorId));
			parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
			parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
			if (startDate != null)
			{
				parameters.Add(new SqlParameter("@startDate", (DateTime)startDate));
			}
			if (endDate != null)
			{
				parameters.Add(new SqlParameter("@endDate", (DateTime)endDate));
			}
			parameters.Add(new SqlParameter("@cursorPos", cursorPos));
			if (recordsPerPage != null)
			{
				parameters.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
			}
			parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
			

			DataSet dataSet = null;
			DbAccess dbAccess = null;
			try
			{
				dbAccess = new DbAccess();

				dbAccess.GetDataSetRows(out dataSet, "sp_GetTrainingCosts", parameters);

				if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0)
				{
					// The total row count and cost sum are read from columns of the first data
					// row. With no rows, recordsInDatabase and costSummary keep whatever values
					// the caller passed in.
					if (dataSet.Tables[0].Rows.Count > 0) {
						recordsInDatabase = CommonHelper.GetInt(dataSet.Tables[0].Rows[0]["recordsInDatabase"], 0);
						costSummary = CommonHelper.GetInt(dataSet.Tables[0].Rows[0]["costSummary"], 0);
					}
					// The table is returned even when it is empty; null is returned only when no
					// table comes back at all.
					return dataSet.Tables[0];
				}
				else
				{
					return null;
				}
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}
		#endregion
	}
}
