using System;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// Configuration-Section for API settings.
	/// </summary>
	public class ApiSettings : ConfigurationReader
	{
		public ApiSettings(Func<string, string> settingReader) : base(settingReader) { }

		/// <summary>
		/// Gets the API authorization settings object.
		/// </summary>
		/// <value>The <see cref="ApiAuthorizationSettings"/> object.</value>
		public ApiAuthorizationSettings AuthorizationSettings { get { return new ApiAuthorizationSettings(_settingReader); } }
	}
}
