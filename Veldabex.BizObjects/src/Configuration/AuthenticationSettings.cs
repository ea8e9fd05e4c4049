/*
 * Exposes sign-in and single sign-on settings. Each property calls the setting reader again on
 * every access and keeps nothing between calls.
 */
using System;
using System.ComponentModel.Design;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
	public class AuthenticationSettings : ConfigurationReader
	{
		public AuthenticationSettings(Func<string, string> settingReader) : base(settingReader) { }

		/// <summary>
		/// False is the default handed to CommonHelper.GetBool for this key.
		/// </summary>
		public bool DoUpdateUserProfileFromSSO { get { return CommonHelper.GetBool(_settingReader("DoUpdateUserProfileFromSSO"), false); } }
		public string SSOclaim { get { return _settingReader("SSOclaim"); } }
		public string Wtrealm { get { return _settingReader("ida:Wtrealm"); } }
		public string FedMetadataURI { get { return _settingReader("ida:FedMetadataURI"); } }
		public string ClientId { get { return _settingReader("ClientId"); } }
		public string Tenant { get { return _settingReader("Tenant"); } }
		/// <summary>
		/// A configured Authority replaces the built-in pattern, and either way {0} becomes Tenant.
		/// For example, pattern "{0}/x" with Tenant "t1" gives "t1/x", and a null Tenant inserts an
		/// empty string.
		/// </summary>
		public string Authority { get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, _settingReader("Authority") ?? "https://login.microsoftonline.com/{0}/v2.0", Tenant); } }
		public string RedirectUri { get { return _settingReader("redirectUri"); } }
		public string ClientSecret { get { return _settingReader("ClientSecret"); } }
		public string AuthorizationEndpoint { get { return _settingReader("AuthorizationEndpoint");	} }
		public string TokenEndpoint { get { return _settingReader("TokenEndpoint"); } }
	}
}
