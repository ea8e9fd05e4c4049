using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed an education offer: its versioned row, or the offer as the editor shows it.
    /// </summary>
    public static class EduOfferComparer
    {
        public static IEqualityComparer<Veldabex.Core.DTO.EduOffer> DataComparer => ModelComparer<Veldabex.Core.DTO.EduOffer>.Data;

        public static IEqualityComparer<Veldabex.Web.Model.AdminTool.ContentManagement.EduOfferModel> ViewComparer => ModelComparer<Veldabex.Web.Model.AdminTool.ContentManagement.EduOfferModel>.View;
    }
}
