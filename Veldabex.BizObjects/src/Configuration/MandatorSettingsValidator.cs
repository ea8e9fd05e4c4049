using System;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// The Mandator Settings Validator takes a mandator as parameter and 
	/// checks for valid mandator settings as per configured in <see cref="Mandator"/>.
	/// Throws a <see cref="MandatorSettingsException"/> on invalid settings.
	/// </summary>
	public class MandatorSettingsValidator
	{
		/// <summary>
		/// Validates the settings of the given mandator, throws a Mandator Settings Exception on invalid mandator settings.
		/// </summary>
		public static void ValidateSettings(Mandator mandatorToValidate)
		{
			// default mandator requires no validation, default settings can be used and must not be configured.
			if (mandatorToValidate.IsDefault)
				return;

			// Zero or negative retention days are rejected.
			if (mandatorToValidate.DeleteStatusPhysicalAfterDays < 1)
				throw new MandatorSettingsException("Mandator setting DeleteStatusPhysicalAfterDays must be greater than zero.");

			// Guid.Empty here means the raw setting did not resolve, so the raw text is quoted in
			// the message.
			if (mandatorToValidate.DefaultOrganisationUnit == Guid.Empty)
				throw new MandatorSettingsException(string.Format("Mandator setting DefaultOrganisationUnit can only be either 'notassigned' or 'root', detected invalid value '{0}'", mandatorToValidate.GetSetting("DefaultOrganisationUnit")));
		}
	}
}
