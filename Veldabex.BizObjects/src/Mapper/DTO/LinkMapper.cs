/*
 * Maps link content between LinkModel and the Link DTO, using Result for null-input failures.
 * Going to the DTO, the mandator comes from the caller, and defaults fill Id (Guid.Empty) and
 * Version (1). Going to the view, the shared Item data is mapped and copied first, then CategoryId
 * and Url are taken from the link.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Core;
    using Veldabex.Core.DTO;
    using Veldabex.Web.Model.AdminTool.ContentManagement;

    public static class LinkMapper
    {
        //Maps from ViewModell to DTO
        public static Result<Link> MapViewToDto(LinkModel model, System.Guid mandatorId)
        {
            if (model == null)
                return Result.Fail<Link>($"Can't map from a null model");

            var dto = new Link()
            {
                Id = model.Id ?? System.Guid.Empty,
                CategoryId = model.CategoryId,
                Url = model.Url,
                MandatorId = mandatorId,
                Version = model.Version ?? 1
            };

            return Result.Ok<Link>(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<LinkModel> MapDtoToView(Link linkDto, Item itemDto)
        {
            // Only both inputs being null fails. A null link leaves CategoryId and Url unset, and
            // a null item leaves the item-derived properties at their defaults.
            if (linkDto is null && itemDto is null)
                return Result.Fail<LinkModel>("Both source DTOs are null, mapping failed.");

            LinkModel model = new LinkModel();

            if (itemDto is not null)
            {
                Result<ItemModel> itemMapResult = ItemMapper.MapDtoToView(itemDto);

                if (itemMapResult.Failure)
                    return Result.Fail<LinkModel>("Item mapping failed");

                Reflection.CopyProperties(itemMapResult.Value, model);
            }

            if (linkDto is not null)
            {
                model.CategoryId = linkDto.CategoryId;
                model.Url = linkDto.Url;
            }

            return Result.Ok<LinkModel>(model);
        }
    }
}
