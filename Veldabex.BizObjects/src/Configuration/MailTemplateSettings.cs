/*
 * Reads the default header sensitivity for mail templates through the setting reader held by the
 * base class. Its single method builds key descriptors and lets a generic fallback reader resolve
 * them to an enum level, with Normal as the default.
 */
using System;
using Veldabex.BizObjects.Mail;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	public class MailTemplateSettings : ConfigurationReader
	{
		/// <summary>
		/// DefaultValuesSettings.MailTemplates creates a new instance on every access, passing its
		/// own setting reader.
		/// </summary>
		internal MailTemplateSettings(Func<string, string> settingReader) : base(settingReader) { }


        public MessageHeader.MessageSensitivityLevel GetMailHeaderSensitivity()
        {
            var sensitivitySpecificKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.MailTemplates.MailHeaderSensitivity" };
            // The fallback uses the same key as the specific value, so only the default of Normal
            // adds a second choice.
            var sensitivityFallbackKey = new DynamicConfigurationValue() { Key = "AdminTool.DefaultValues.MailTemplates.MailHeaderSensitivity" };
            // FallbackConfigurationReader decides how the stored text becomes the enum level.
            var headerSensitivity = new FallbackConfigurationReader<MessageHeader.MessageSensitivityLevel>(_settingReader)
            {
                SpecificValue = sensitivitySpecificKey,
                FallbackValue = sensitivityFallbackKey,
                DefaultValue = MessageHeader.MessageSensitivityLevel.Normal
            }.Value;
            return headerSensitivity;
        }

	}
}
