using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// Configuration-Section for API authorization settings.
	/// </summary>
	public class ApiAuthorizationSettings : ConfigurationReader
	{
		private readonly ReadOnlyDictionary<int, List<Function>> _allowedRoleFunctions;
		public ApiAuthorizationSettings(Func<string, string> settingReader) : base(settingReader)
		{
			// Expects a JSON object that maps role IDs to lists of function names. When the value
			// is null or empty, the result is an empty dictionary.
			var allowedApiRoleFunctions = settingReader("AllowedApiRoleFunctions");

			var dictionary = new Dictionary<int, List<string>>();

			if (!string.IsNullOrEmpty(allowedApiRoleFunctions))
			{
				dictionary = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, List<string>>>(allowedApiRoleFunctions);
			}

			// Function names are parsed into the Function enum, with the true argument passed to
			// ParseEnum. Parsing happens every time the object is built, so a bad name fails at
			// construction time.
			_allowedRoleFunctions = new ReadOnlyDictionary<int, List<Function>>(
				dictionary.ToDictionary(
					kvp => kvp.Key,
					kvp => kvp.Value.Select(v => CommonHelper.ParseEnum<Function>(v, true)).ToList()
				));
		}
		/// <summary>
		/// Gets a collection of Role IDs and their separately allowed functions
		/// </summary>
		/// <value>The Dictionary containing ROLEID and ALLOWED FUNCTIONS.</value>
		public ReadOnlyDictionary<int, List<Function>> AllowedRoleFunctions { get { return _allowedRoleFunctions; } }
	}
}
