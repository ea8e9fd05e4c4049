/*
 * Turns the users linked to an item into tutor view data, either as one tab entry per user or as a
 * single comma-joined string of names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using Veldabex.BizObjects;
using Veldabex.Web.UI.ViewModel.Tabs;
using WELRODOR.Utils;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ViewModelManager
{
	public static class LoadTutorItemInfoProperties
	{
		#region Columns

		internal static class Columns
		{
			public const string Title = "Title";
			public const string FirstName = "FirstName";
			public const string LastName = "LastName";
			public const string IsOnline = "IsOnline";            
			public const string Email = "Email";            
			public const string UserId = "user_id";            
		}

		#endregion

		public static void Load(Guid id, Guid mandatorId, List<TutorItemInfoTab.Properties> props)
		{
			// One entry is added for each returned user row. A DBNull column leaves the matching
			// property unset.
			foreach (DataRow row in BOUser.SelectUsersForItem(id, mandatorId).Rows)
			{
				TutorItemInfoTab.Properties info = new TutorItemInfoTab.Properties();
				if (row[Columns.Title] != DBNull.Value) info.Title.SetValue(row[Columns.Title].ToString());
				if (row[Columns.FirstName] != DBNull.Value) info.FirstName.SetValue(row[Columns.FirstName].ToString());
				if (row[Columns.LastName] != DBNull.Value) info.LastName.SetValue(row[Columns.LastName].ToString());
                if (row[Columns.Email] != DBNull.Value) info.Email.SetValue(row[Columns.Email].ToString());
                if (row[Columns.IsOnline] != DBNull.Value) info.IsOnline.SetValue(CommonHelper.GetBool(row[Columns.IsOnline]));
                // The online label is switched to the online resource key only when the flag reads
                // true.
                if (info.IsOnline.Value) info.IsOnline.Label = new Veldabex.Core.Properties.PropertyValue<bool?, bool>.Resources("LearnerDesktop.ToggleControl.Text.Online");
                if (row[Columns.UserId] != DBNull.Value) info.UserId.SetValue(CommonHelper.GetInt(row[Columns.UserId]));

				props.Add(info);
			}
		}

		/// <summary>
		/// Builds the names string by adding a comma before every user after the first, and a
		/// leading space before each part that is present. Example: a user with title T, first name
		/// F1 and last name L1, then a user with no title, F2 and L2, gives " T F1 L1, F2 L2", with
		/// the leading space kept. No users gives an empty string.
		/// </summary>
		public static void Load(Guid id, Guid mandatorId, Veldabex.Web.UI.ViewModel.BaseDetailItemProperties props)
		{
			DataTable users = BOUser.SelectUsersForItem(id, mandatorId);
			string names = "";
			bool isFirst = true;
			foreach (DataRow row in users.Rows)
			{
				if (!isFirst)
					names += ",";
				isFirst = false;

				if (row[Columns.Title] != DBNull.Value) names += " " + row[Columns.Title].ToString();
				if (row[Columns.FirstName] != DBNull.Value) names += " " + row[Columns.FirstName].ToString();
				if (row[Columns.LastName] != DBNull.Value) names += " " + row[Columns.LastName].ToString();
			}
			props.TutorInfo.SetValue(names);
		}
	}
}
