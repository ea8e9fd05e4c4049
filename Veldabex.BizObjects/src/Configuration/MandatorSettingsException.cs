/*
 * Exception thrown by MandatorSettingsValidator when a non-default mandator has invalid settings.
 */
using System;

namespace Veldabex.BizObjects.Configuration
{
	public class MandatorSettingsException : Exception
	{
		public MandatorSettingsException(string message) : base(message)
		{}

		public MandatorSettingsException(string message, Exception innerException) : base(message, innerException)
		{}
	}
}
