using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to the item structure of a theme (tblThemeStructures): stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IThemeStructureData
    {
        Core.DTO.ThemeStructure GetThemeStructure(Guid themeId, int? version);

        Result<Core.DTO.ThemeStructure> CreateTempVersion(Core.DTO.ThemeStructure structure);

        bool RemoveTempVersion(Guid themeId, int version);
    }
}
