using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Stats;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.DataAccess {
	/// <summary>
	/// Wraps a prepared stored-procedure command (the statistics commands of BOThemes): binds the
	/// statistics value objects to the command's parameters, runs it on the command's own
	/// connection and reads its output parameters with NULL as a default value.
	/// </summary>
	internal class VCommand {
		private static readonly ILog log = LogManager.GetLogger(typeof(VCommand));

		private readonly SqlCommand cmd;

		public VCommand(SqlCommand cmd) {
			this.cmd = cmd ?? throw new ArgumentNullException(nameof(cmd));
		}

		public void SetMandator(VOMandator mandator) {
			SetValue("@mandator_id", mandator == null ? null : (object)mandator.ID);
		}

		/// <summary>No target group (null) is sent as NULL.</summary>
		public void SetTargetGroup(VOTargetGroup targetGroup) {
			SetValue("@targetGroup_id", targetGroup == null ? null : (object)targetGroup.ID);
		}

		/// <summary>
		/// Bounds beyond what SQL datetime holds (DateTime.MinValue/MaxValue as open bounds) are
		/// sent as its smallest and largest value.
		/// </summary>
		public void SetTimespan(DateTime start, DateTime end) {
			SetValue("@timespanStart", ToSqlDateTime(start));
			SetValue("@timespanEnd", ToSqlDateTime(end));
		}

		/// <summary>A seminar is a module: its id goes to @module_id.</summary>
		public void SetSeminar(VOSeminar seminar) {
			SetValue("@module_id", seminar == null ? null : (object)seminar.ID);
		}

		public void SetTheme(VOTheme theme) {
			SetValue("@theme_id", theme == null ? null : (object)theme.ID);
		}

		public void SetUser(VOUser user) {
			SetValue("@user_id", user == null ? null : (object)user.ID);
		}

		public void SetTimespanAwareTargetGroups(bool timespanAware) {
			SetValue("@timespanAwareTargetGroups", timespanAware ? 1 : 0);
		}

		/// <summary>
		/// Runs the command, opening its connection for the call when it is closed. A non-zero
		/// @RETURN_VALUE throws a DatabaseException.
		/// </summary>
		public void ExecuteNonQuery() {
			SqlConnection connection = cmd.Connection;
			bool open = connection.State == ConnectionState.Open;
			cmd.CommandTimeout = Database.CommandTimeout;
			try {
				if (!open)
					connection.Open();
				cmd.ExecuteNonQuery();
			} catch (SqlException e) {
				log.Error("Error in " + cmd.CommandText, e);
				throw;
			} finally {
				if (!open)
					connection.Close();
			}
			CheckReturnValue();
		}

		/// <summary>Runs the command and returns its @count output, 0 when it is NULL.</summary>
		public int ExecuteCount() {
			ExecuteNonQuery();
			return GetInt("@count", 0);
		}

		public int GetInt(string parameterName, int defaultValue) {
			object value = cmd.Parameters[parameterName].Value;
			return value == null || value == DBNull.Value ? defaultValue : Convert.ToInt32(value);
		}

		public DateTime GetDateTime(string parameterName, DateTime defaultValue) {
			object value = cmd.Parameters[parameterName].Value;
			return value == null || value == DBNull.Value ? defaultValue : Convert.ToDateTime(value);
		}

		private void CheckReturnValue() {
			foreach (SqlParameter parameter in cmd.Parameters) {
				if (parameter.Direction != ParameterDirection.ReturnValue)
					continue;
				int returnCode = GetInt(parameter.ParameterName, (int)DbAccess.ReturnCode.Success);
				if (returnCode != (int)DbAccess.ReturnCode.Success)
					throw new DatabaseException(cmd.CommandText, returnCode);
			}
		}

		private void SetValue(string parameterName, object value) {
			cmd.Parameters[parameterName].Value = value ?? DBNull.Value;
		}

		private static DateTime ToSqlDateTime(DateTime value) {
			if (value < SqlDateTime.MinValue.Value)
				return SqlDateTime.MinValue.Value;
			if (value > SqlDateTime.MaxValue.Value)
				return SqlDateTime.MaxValue.Value;
			return value;
		}
	}
}
