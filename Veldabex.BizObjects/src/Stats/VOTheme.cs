/*
 * Theme value object backed by a DataRow, which is either passed in or loaded through
 * BOTheme.SelectByID for the given user. Both constructors set data and id first and then hand the
 * object to BOThemes.FillThemeImportDates, which can write the first and last import dates through
 * the public setters.
 */
namespace Veldabex.BizObjects.Stats
{
	using System;
	using System.Data;

	#region Value objects

	public class VOTheme
	{
		private Guid id = Guid.Empty;
		public Guid ID { get { return id; } }

		private DataRow data;

		private DateTime firstImport;
		private DateTime lastImport;


		public VOTheme(DataRow data)
		{
			this.data = data;
			this.id = (Guid)data["GUID_Thema"];

			UpdateImportDates();
		}

		public VOTheme(string id, int current_user_id)
		{
			this.id = new Guid(id);
			this.data = BOTheme.SelectByID(this.id, current_user_id);

			UpdateImportDates();
		}

		/// <summary>
		/// A new BOThemes is created on each call; it must run after id and data are set, because
		/// it receives this object.
		/// </summary>
		private void UpdateImportDates()
		{
			BOThemes themes = new BOThemes();
			themes.FillThemeImportDates(this);
		}



		public string ThemeTitle { get { return data["ThemeTitle"].ToString(); } }

		public string SeminarTitle { get { return this.data["SeminarTitle"].ToString(); } }

		public string Title { get { return this.data["title"].ToString(); } }

		public string TitleForLearners { get { return this.data["titleForLearners"].ToString(); } }

		public DateTime FirstImportDate { get { return firstImport; } set { firstImport = value; } }

		public DateTime LastImportDate { get { return lastImport; } set { lastImport = value; } }

		public override string ToString()
		{
			return id.ToString();
		}

	}
	#endregion
}
