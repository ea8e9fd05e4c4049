/*
 * Exposes the DependencyTypeId enum as an in-memory DataTable of id and name columns, one row per
 * enum value, without touching the database.
 */
namespace Veldabex.BizObjects
{
	using System;
	using System.Data.SqlTypes;
	using Veldabex.DataAccess;
	using System.Data;
	using System.Data.SqlClient;
	using log4net;

	public sealed class BODependencies
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(BODependencies));

		public enum DependencyTypeId { None = 0, TargetGroup, Theme }

		public static DataTable GetDependencyTypes()
		{
			var result = new DataTable("tblDependencyTypes");
			result.Columns.Add("id", typeof(BODependencies.DependencyTypeId));
			result.Columns.Add("name", typeof(string));

			// Yields None, TargetGroup and Theme, so the table holds three rows, such as (Theme,
			// "Theme").
			foreach (DependencyTypeId value in Enum.GetValues(typeof(DependencyTypeId)))
			{
				result.Rows.Add(new object[] { value, value.ToString() });
			}

			return result;
		}

		public BODependencies()
		{
		}
	}
}
