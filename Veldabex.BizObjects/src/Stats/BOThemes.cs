/*
 * Runs per-tenant statistics stored procedures and turns their output parameters into counts,
 * dates and durations in minutes. The designer-built SqlCommand objects all use one connection.
 * Each mandator-scoped method wraps its command through ConfigureMandator, which refuses to run
 * without a mandator, binds the theme, user, seminar, target group and time span, executes, and
 * reads the outputs. Durations arrive in seconds and are cut to whole minutes by integer division,
 * with -1 marking a missing value. The target-group flag is fixed per instance at construction and
 * passed to every target-group query.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Data;

using Veldabex.DataAccess;
using Veldabex.BizObjects.DataAccess;
using Veldabex.ConfigurationSections;


namespace Veldabex.BizObjects.Stats
{
	/// <summary>
	/// Component that runs the per-tenant statistics stored procedures; every query except the
	/// import dates needs a mandator set through the constructor.
	/// </summary>
	public class BOThemes : System.ComponentModel.Component
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOThemes));

		/// <summary>
		/// Read from configuration on each access, so a changed setting is seen without re-creating
		/// the object.
		/// </summary>
		public static int TIMEOUT { get { return VeldabexConfiguration.Technical.SessionTimeout.Integer; } }

		/// <summary>
		/// Null on instances made by the parameterless or container constructor, so every method
		/// that calls ConfigureMandator throws on them.
		/// </summary>
		VOMandator mandator = null;
		public VOMandator Mandator { get { return mandator; } }
		bool timespanAwareTargetGroups = true;								//	default: TRUE for new timespan-based target groups:
																			//		previously existing CRM target groups must define a method in which the TG start/end dates are equal to the viewing time span query (so that only users in TG within the time span are returned) 
																			//	FALSE for statistics prior to TG dates, meaning that the user object is taken for target group recruitment, without checking TG dates and viewing time span intersections

		public BOThemes(VOMandator mandator, bool timespanAwareTargetGroups = true) : this()
		{
			this.mandator = mandator;
			// No setter exists, so querying with the other target-group mode needs a new instance.
			this.timespanAwareTargetGroups = timespanAwareTargetGroups;
		}

		/// <summary>
		/// The mandator constructor chains here through this(), so it also gets the configured
		/// connection string.
		/// </summary>
		public BOThemes()
		{
			InitializeComponent();
			// Overrides the designer-set connection string with the configured one; the container
			// constructor does not do this.
			connection.ConnectionString = Database.SqlConnString;
		}

		public BOThemes(System.ComponentModel.IContainer container)
		{
			// Adding to the container first lets the container dispose this component together
			// with its other components.
			container.Add(this);
			InitializeComponent();
		}

		#region Components

		/// <summary>
		/// InitializeComponent assigns this one connection to all five commands.
		/// </summary>
		private System.Data.SqlClient.SqlConnection connection;
		private System.Data.SqlClient.SqlCommand cmdGetUserStats;
		private System.Data.SqlClient.SqlCommand cmdGetImportDates;
		private System.Data.SqlClient.SqlCommand cmdGetSeminarInvocationsCount;
		private System.Data.SqlClient.SqlCommand cmdGetThemeInvocationAvgTime;
		private System.Data.SqlClient.SqlCommand cmdGetThemeInvocationStats;

		#endregion

		private System.ComponentModel.Container components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Throws before any parameter is bound if this instance was built without a mandator.
		/// </summary>
		public int GetSeminarInvocationsCount(VOSeminar seminar, VOTargetGroup targetGroup, DateTime timespanStart, DateTime timespanEnd)
		{
			VCommand cmd = ConfigureMandator(cmdGetSeminarInvocationsCount);
			cmd.SetTargetGroup(targetGroup);
			cmd.SetTimespan(timespanStart, timespanEnd);
			cmd.SetSeminar(seminar);
			cmd.SetTimespanAwareTargetGroups(timespanAwareTargetGroups);

			return cmd.ExecuteCount();
		}

		/// <summary>
		/// Results are written back into the passed theme rather than returned.
		/// </summary>
		internal void FillThemeImportDates(VOTheme theme)
		{
			// No mandator is bound here, so this works on an instance made with the parameterless
			// constructor.
			VCommand cmd = new VCommand(cmdGetImportDates);
			cmd.SetTheme(theme);
			cmd.ExecuteNonQuery();

			// DateTime.MinValue marks a theme with no import recorded.
			theme.FirstImportDate = cmd.GetDateTime("@firstImport", DateTime.MinValue);
			theme.LastImportDate = cmd.GetDateTime("@lastImport", DateTime.MinValue);
		}

		public void GetInvocationsStats(VOTheme theme, VOTargetGroup targetGroup, DateTime timespanStart, DateTime timespanEnd, out int invocationsCount, out int usersCount, out int durationAvg, out int durationAvgSum)
		{
			// The two procedures run one after another; if the first throws, the second never runs
			// and no out value reaches the caller.
			VCommand cmd = ConfigureMandator(cmdGetThemeInvocationStats);
			cmd.SetTargetGroup(targetGroup);
			cmd.SetTimespan(timespanStart, timespanEnd);
			cmd.SetTheme(theme);
			cmd.SetTimespanAwareTargetGroups(timespanAwareTargetGroups);

			cmd.ExecuteNonQuery();
			// Counts fall back to 0 rather than -1, so a null output reads as no activity.
			invocationsCount = cmd.GetInt("@invocationsCount", 0);
			usersCount = cmd.GetInt("@usersCount", 0);
			// The procedure returns seconds; integer division turns them into whole minutes, so
			// 150 seconds become 2. The default -60 yields -1 when the output is null.
			durationAvg = cmd.GetInt("@durationAvg", -60) / 60;

			// A second procedure computes the summed average, reusing the same target group, time
			// span and mandator filters.
			cmd = ConfigureMandator(cmdGetThemeInvocationAvgTime);
			cmd.SetTargetGroup(targetGroup);
			cmd.SetTimespan(timespanStart, timespanEnd);
			cmd.SetTheme(theme);
			cmd.SetTimespanAwareTargetGroups(timespanAwareTargetGroups);

			cmd.ExecuteNonQuery();

			// Uses the same conversion as durationAvg: 3599 seconds give 59, and a null output
			// gives -1.
			durationAvgSum = cmd.GetInt("@durationAvgSum", -60) / 60;
		}

		public void GetUserStats(VOUser user, VOTheme theme, out DateTime firstSession, out DateTime lastSession, out int lastSessionDurationMin, out int overallSessionDurationMin, out int sessionCount, out int avgSessionDuration)
		{
			// No target group, time span or flag is bound here, and this command declares none of
			// those parameters.
			VCommand cmd = ConfigureMandator(cmdGetUserStats);
			cmd.SetUser(user);
			cmd.SetTheme(theme);

			cmd.ExecuteNonQuery();

			firstSession = cmd.GetDateTime("@firstSession", DateTime.MinValue);
			lastSession = cmd.GetDateTime("@lastSession", DateTime.MinValue);
			// Seconds to whole minutes, e.g. 359 becomes 5; a null output gives -1.
			lastSessionDurationMin = cmd.GetInt("@lastSessionDurationSec", -60) / 60;
			// A real 0 seconds gives 0, which stays distinct from the -1 of a null output.
			overallSessionDurationMin = cmd.GetInt("@overallSessionDurationSec", -60) / 60;
			// A null count falls back to 0, which then makes the average below -1.
			sessionCount = cmd.GetInt("@sessionCount", 0);

			// Average is taken from already truncated minutes, so 7 minutes over 2 sessions gives
			// 3; with no sessions -1 avoids a division by zero.
			avgSessionDuration = (sessionCount == 0) ? -1 : (overallSessionDurationMin / sessionCount);

		}

		/// <summary>
		/// Wraps a designer command and binds the current mandator; throws when no mandator was
		/// given, so mandator-scoped queries never run unfiltered by tenant.
		/// </summary>
		internal VCommand ConfigureMandator(SqlCommand cmd)
		{
			// The exception is a plain Exception, so callers can only catch it by that base type.
			if (mandator == null) { throw new Exception("Illegal State: mandator == null"); }

			VCommand vcmd = new VCommand(cmd);
			vcmd.SetMandator(mandator);

			return vcmd;
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.connection = new System.Data.SqlClient.SqlConnection();
			this.cmdGetUserStats = new System.Data.SqlClient.SqlCommand();
			this.cmdGetImportDates = new System.Data.SqlClient.SqlCommand();
			this.cmdGetSeminarInvocationsCount = new System.Data.SqlClient.SqlCommand();
			this.cmdGetThemeInvocationAvgTime = new System.Data.SqlClient.SqlCommand();
			this.cmdGetThemeInvocationStats = new System.Data.SqlClient.SqlCommand();
			// 
			// connection
			// 
			this.connection.ConnectionString = "workstation id=\"devhost.example\";packet size=4096;user id=sa;data source=\"devhost.example" +
	"\";persist security info=False;initial catalog=Veldabex";
			// 
			// cmdGetUserStats
			// 
			this.cmdGetUserStats.CommandText = "dbo.[sp_StatsUserThemeGetStats]";
			this.cmdGetUserStats.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdGetUserStats.Connection = this.connection;
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@user_id", System.Data.SqlDbType.Int, 4));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@theme_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@firstSession", System.Data.SqlDbType.DateTime, 8, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@lastSession", System.Data.SqlDbType.DateTime, 8, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@lastSessionDurationSec", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@overallSessionDurationSec", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetUserStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@sessionCount", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdGetImportDates
			// 
			this.cmdGetImportDates.CommandText = "dbo.[sp_StatsThemeGetImportDates]";
			this.cmdGetImportDates.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdGetImportDates.Connection = this.connection;
			this.cmdGetImportDates.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetImportDates.Parameters.Add(new System.Data.SqlClient.SqlParameter("@theme_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetImportDates.Parameters.Add(new System.Data.SqlClient.SqlParameter("@firstImport", System.Data.SqlDbType.DateTime, 8, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetImportDates.Parameters.Add(new System.Data.SqlClient.SqlParameter("@lastImport", System.Data.SqlDbType.DateTime, 8, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdGetSeminarInvocationsCount
			// 
			this.cmdGetSeminarInvocationsCount.CommandText = "dbo.[sp_StatsSeminarGetInvocationsCount]";
			this.cmdGetSeminarInvocationsCount.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdGetSeminarInvocationsCount.Connection = this.connection;
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@module_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@targetGroup_id", System.Data.SqlDbType.Int, 4));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanStart", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanEnd", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanAwareTargetGroups", System.Data.SqlDbType.Int, 4));
			this.cmdGetSeminarInvocationsCount.Parameters.Add(new System.Data.SqlClient.SqlParameter("@count", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdGetThemeInvocationAvgTime
			// 
			this.cmdGetThemeInvocationAvgTime.CommandText = "dbo.[sp_StatsThemeGetInvocationsAvgTime]";
			this.cmdGetThemeInvocationAvgTime.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdGetThemeInvocationAvgTime.Connection = this.connection;
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@theme_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@targetGroup_id", System.Data.SqlDbType.Int, 4));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanStart", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanEnd", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanAwareTargetGroups", System.Data.SqlDbType.Int, 4));
			this.cmdGetThemeInvocationAvgTime.Parameters.Add(new System.Data.SqlClient.SqlParameter("@durationAvgSum", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdGetThemeInvocationStats
			// 
			this.cmdGetThemeInvocationStats.CommandText = "dbo.[sp_StatsThemeGetInvocationsStats]";
			this.cmdGetThemeInvocationStats.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdGetThemeInvocationStats.Connection = this.connection;
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@mandator_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@theme_id", System.Data.SqlDbType.UniqueIdentifier, 16));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@targetGroup_id", System.Data.SqlDbType.Int, 4));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanStart", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanEnd", System.Data.SqlDbType.DateTime, 8));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@timespanAwareTargetGroups", System.Data.SqlDbType.Int, 4));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@invocationsCount", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@usersCount", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdGetThemeInvocationStats.Parameters.Add(new System.Data.SqlClient.SqlParameter("@durationAvg", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), "", System.Data.DataRowVersion.Current, null));

		}
		#endregion

	}
}
