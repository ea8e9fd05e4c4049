using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// Configuration-Section for Admin Tool.
	/// </summary>
	public class AdminToolSettings : ConfigurationReader
	{
		public AdminToolSettings(Func<string, string> settingReader) : base(settingReader) { }


		/// <summary>
		/// Gets the validations setting object.
		/// </summary>
		/// <value>The ValidationsSettings object.</value>
		public ValidationsSettings Validations { get { return new ValidationsSettings(_settingReader); } }


		/// <summary>
		/// Gets the default values setting object.
		/// </summary>
		/// <value>The DefaultValuesSettings object.</value>
		public DefaultValuesSettings DefaultValues { get { return new DefaultValuesSettings(_settingReader); } }


        /// <summary>
        /// Gets the user properties settings object.
        /// </summary>
        /// <value>The UserPropertiesSettings object.</value>
        public UserPropertiesSettings UserProperties { get { return new UserPropertiesSettings(_settingReader); } }
	}
}
