using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// Configuration-Section for a few General settings.
	/// </summary>
	public class GeneralSettings : ConfigurationReader
	{
		public GeneralSettings(Func<string, string> settingReader) : base(settingReader){}

        /// <summary>
        /// Gets a value object that contains configuration for client requirements.
        /// </summary>
        /// <value>The <see cref="ClientRequirementSettings"/> object.</value>
		public ClientRequirementSettings ClientRequirements { get { return new ClientRequirementSettings(_settingReader);  } }

        /// <summary>
        /// Controls the language of the authentication page. This is only used when the user
        /// is unauthenticated and there is no way to retrieve the user language. When the user
        /// is authenticated, it has no effect on the configured language.
        /// </summary>
        /// <value>The language identifier as the record ID stored in vv_lut_lang or null for system default.</value>
        public int? AuthPageLanguageId { get { return CommonHelper.GetInt(_settingReader("General.AuthPageLanguageId")); } }
	}
}
