/*
 * Converts an EduOfferModel view model into an EduOffer DTO and fails through Result on null
 * input. A missing Id becomes Guid.Empty and a missing Version becomes 1. Unlike the document
 * mapper, the mandator is read from the model itself.
 */
using System;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Mapper.DTO
{
    public static class EduOfferMapper
    {
        public static Result<EduOffer> MapViewToDto(EduOfferModel model)
        {
            if (model == null)
                return Result.Fail<EduOffer>("Can't map from a null model");

            var dto = new EduOffer()
            {
                Id = model.Id ?? Guid.Empty,
                MandatorId = model.MandatorId,
                Version = model.Version ?? 1,
                SortOrder = model.SortOrder,
                IsMandatory = model.IsMandatory,
                Weight = model.Weight
            };

            return Result.Ok<EduOffer>(dto);
        }
    }
}
