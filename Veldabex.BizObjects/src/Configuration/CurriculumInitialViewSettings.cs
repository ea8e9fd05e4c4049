/*
 * Reads the initial display mode of the learner curriculum view from configuration.
 */
using System;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	/// <summary>
	/// Configuration-Section for the initial Curriculum view.
	/// </summary>
	public class CurriculumInitialViewSettings : ConfigurationReader
	{
		internal CurriculumInitialViewSettings(Func<string, string> settingReader) : base(settingReader) { }

		public CurriculumAssignedCoursesViewMode GetInitialViewValue()
		{
			var initValue = new DynamicConfigurationValue() { Key = "LearnerDesktop.Curriculum.View.Initial" };
			// Both keys are the same, so the fallback lookup reads the same setting again. An
			// empty value yields PercentageOfCompleteness, and other text goes through the enum's
			// type converter.
			var value = new FallbackConfigurationReader<CurriculumAssignedCoursesViewMode>(_settingReader)
			{
				SpecificValue = initValue,
				FallbackValue = initValue,
				DefaultValue = CurriculumAssignedCoursesViewMode.PercentageOfCompleteness
			}.Value;
			return value;
		}
	}
}
