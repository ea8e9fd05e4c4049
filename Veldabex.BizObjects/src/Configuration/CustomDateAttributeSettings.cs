/*
 * Reads an optional number that controls SQL date format conversion for custom date attributes.
 */
using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	public class CustomDateAttributeSettings : ConfigurationReader
	{
		internal CustomDateAttributeSettings(Func<string, string> settingReader) : base(settingReader)
		{
		}

		public int? ConvertSqlDateFormatOption()
		{
			var dateFormatValue = new DynamicConfigurationValue() { Key = "AdminTool.UserProperties.CustomDateAttributes.ConvertSqlDateFormat" };
			// With no fallback and a null default, a missing or empty setting returns null. For
			// example, "12" converts to 12.
			return new FallbackConfigurationReader<int?>(_settingReader)
			{
				SpecificValue = dateFormatValue,
				FallbackValue = null,
				DefaultValue = null
			}.Value;
		}
	}
}
