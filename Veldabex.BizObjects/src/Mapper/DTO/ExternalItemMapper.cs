/*
 * Converts external training items between ExternalItemModel and the ExternalItem DTO, returning a
 * failed Result rather than throwing. The DTO-to-view direction combines the shared Item, mapped
 * through ItemMapper, with the external-item fields, so a view can be built from either source
 * alone.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using System;
    using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
    using Veldabex.Core;
    using Veldabex.Core.DTO;
    using Veldabex.Web.Model.AdminTool.ContentManagement;

    public static class ExternalItemMapper
    {
        //Maps from ViewModell to DTO
        public static Result<ExternalItem> MapViewToDto(ExternalItemModel model)
        {
            if (model == null)
                return Result.Fail<ExternalItem>($"Can't map from a null model");

            // A missing Id becomes Guid.Empty and a missing Version becomes 1. No MandatorId is
            // set here. The view's LearningTarget is stored as the DTO's Target, and MapDtoToView
            // maps it back the other way.
            var dto = new ExternalItem()
            {
                Id = model.Id ?? System.Guid.Empty,
                Version = model.Version ?? 1,
                StartDate = model.StartDate,
                EndDate = model.EndDate,
                Target = model.LearningTarget,
                Organizer = model.Organizer,
                CourseUnits = model.CourseUnits,
                Location = model.Location,
                ExternalItemCategoryId = model.ExternalItemCategoryId
            };

            return Result.Ok<ExternalItem>(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<ExternalItemModel> MapDtoToView(ExternalItem dto, Item itemDto)
        {
            if (dto is null && itemDto is null)
                return Result.Fail<ExternalItemModel>("Both source DTOs are null, mapping failed.");

            ExternalItemModel model = new ExternalItemModel();

            if (itemDto is not null)
            {
                Result<ItemModel> itemMapResult = ItemMapper.MapDtoToView(itemDto);

                // A failed item mapping aborts the whole result with a generic message, and the
                // inner error text is not passed on.
                if (itemMapResult.Failure)
                    return Result.Fail<ExternalItemModel>("Item mapping failed");

                WELRODOR.Utils.Reflection.CopyProperties(itemMapResult.Value, model);
            }
            
            if (dto is not null)
            {
                // These are set after the item copy, so they replace any same-named values it left
                // on the model.
                model.StartDate = dto.StartDate;
                model.EndDate = dto.EndDate;
                model.LearningTarget = dto.Target;
                model.Organizer = dto.Organizer;
                model.CourseUnits = dto.CourseUnits;
                model.Location = dto.Location;
                model.ExternalItemCategoryId = dto.ExternalItemCategoryId;
            }

            return Result.Ok<ExternalItemModel>(model);
        }
    }
}
