using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblEduOffers: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IEduOfferData
    {
        Core.DTO.EduOffer GetEduOffer(Guid id, Core.Interfaces.IAppUser appUser, int? version);

        Result<Core.DTO.EduOffer> CreateTempVersion(Core.DTO.EduOffer eduOffer);

        bool RemoveTempVersion(Guid id, int version);
    }
}
