/*
 * Builds an absolute login-page link that carries the mandator id and a password reset code.
 */
using System;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class ResetPasswordLinkGenerator : BaseLinkGenerator
    {
        private readonly Guid _resetCodeId;
        private readonly Mandator _mandator;
        private readonly string _instanceLink;

        public ResetPasswordLinkGenerator(LinkSpecification linkSpec, Mandator mandator, Guid resetCodeId, string instanceLink = null) 
            : base(linkSpec)
        {
            _mandator = mandator;
            _resetCodeId = resetCodeId;
            _instanceLink = instanceLink;
        }

        public override string GenerateLink()
        {
            // The base URL and the relative path are joined with no separator added, giving
            // baseUrl followed by Login/Login.aspx and its query. The reset code comes from the
            // constructor argument, not from linkSpec.
            var baseUrl = BOLinks.GetLinkBaseUrl(_mandator, null, _instanceLink);
            var url = LinkBuilder.AddQueryParam("Login/Login.aspx", UrlParams.MandatorId, _mandator.Id, true);
            url = LinkBuilder.AddQueryParam(url, "resetCode", _resetCodeId, true);

            return $"{baseUrl}{url}";
        }
    }
}
