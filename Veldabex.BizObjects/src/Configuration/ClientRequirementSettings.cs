using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class ClientRequirementSettings : ConfigurationReader
    {
        public ClientRequirementSettings(Func<string, string> settingReader) : base(settingReader) { }

        /// <summary>
        /// Gets a boolean value that determines whether the user shall be redirected to a device-settings website (e.g. Browser Check)
        /// if the currently active browser is not supported by the application.
        /// </summary>
        /// <value>The boolean value indicating if to redirect.</value>
        public bool DoRedirectToSupportedBrowser { get { return CommonHelper.GetBool(_settingReader("General.ClientRequirement.DoRedirectToSupportedBrowser"), true); } }
    }
}
