using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblLinks: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface ILinkData
    {
        Web.Model.AdminTool.ContentManagement.LinkModel GetLink(Guid id, Core.Interfaces.IAppUser appUser);

        Web.Model.AdminTool.ContentManagement.LinkModel GetLinkWithoutPermissionCheck(Guid id, Core.Interfaces.IAppUser appUser);

        Result<Core.DTO.Link> CreateTempVersion(Core.DTO.Link link);

        bool RemoveTempVersion(Guid id, int version);
    }
}
