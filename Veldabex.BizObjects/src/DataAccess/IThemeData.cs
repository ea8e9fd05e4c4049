using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblThemes: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IThemeData
    {
        Result<Core.DTO.Theme> CreateTempVersion(Core.DTO.Theme theme);

        bool RemoveTempVersion(Guid id, int version);
    }
}
