using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// UI settings for Learner Profile, a tabbed view available in learner home page.
	/// </summary>
	public class LearnerProfileSettings : ConfigurationReader
	{
		/// <summary>
		/// Enumeration of the Tabs available in LearnerProfile. Keep in sync with html.
		/// </summary>
		public enum Tabs
		{
			///<summary> Dummy value to address all tabs. </summary>
			All,
			///<summary> The User Profile tab </summary>
			UserProfile,
			///<summary> The Edit Profile tab </summary>
			EditProfile,
			///<summary> The My Settings tab </summary>
			MySettings,
			///<summary> The Additional Information tab </summary>
			AdditionalInformation
		}

		/// <summary>
		/// Fixed at construction. ItemTypeTabs returns a new instance instead of changing this one.
		/// </summary>
		private Tabs _tab;


		/// <summary>
		/// Initializes a new object to read Learner Profile settings with the given setting reader.
		/// </summary>
		/// <param name="tab">The tab we want to request settings for.</param>
		/// <param name="settingReader">The setting reader</param>
		internal LearnerProfileSettings(Tabs tab, Func<string, string> settingReader) :base(settingReader)
		{
			_tab = tab;
		}
		
		/// <summary>
		/// Returns a fresh object ready to read tab specific settings with the given setting reader.
		/// </summary>
		/// <param name="tab">Tab to read settings for.</param>
		/// <returns>The configured <see cref="LearnerProfileSettings"/> object</returns>
		public LearnerProfileSettings ItemTypeTabs(Tabs tab)
		{
			return new LearnerProfileSettings(tab, _settingReader);
		}

		/// <summary>
		/// Gets a boolean value indicating whether a tab shall be enabled (<c>true</c>) or disabled (<c>false</c>).
		/// </summary>
		public bool Visible
		{
			get
			{
				var keyPattern = "LearnerDesktop.UI.LearnerProfile.Tabs.{0}.Visible";
				// The enum name goes into the key, for example
				// LearnerDesktop.UI.LearnerProfile.Tabs.MySettings.Visible. Renaming a Tabs member
				// changes its key.
				var key = String.Format(keyPattern, _tab.ToString());

				bool value;
				// A missing or unparsable value leaves the tab visible. Only text that
				// Boolean.TryParse reads as false hides the tab.
				if (!Boolean.TryParse(_settingReader(key), out value))
				{
					value = true;
				}
				return value;
			}
		}
	}
}
