/*
 * Copies each column of a stored topic area onto an existing admin model in place, returning a
 * failed Result when either side is null and Ok otherwise.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
    using Veldabex.Core;
    using Veldabex.Core.DTO;

    /// <summary>
    /// Copies a stored topic area onto the admin model (its texts are loaded apart).
    /// </summary>
    public static class TopicAreaMapper
    {
        /// <summary>
        /// Fills the model the caller passes instead of creating one, so any model member not
        /// assigned below keeps the value it already had.
        /// </summary>
        public static Result MapDtoToView(TopicArea dto, TopicAreaModel model)
        {
            // Checked before any assignment, so a null on either side leaves the model unchanged.
            if (dto == null || model == null)
                return Result.Fail("Can't map a topic area from or to null.");

            model.Id = dto.Id;
            model.MandatorId = dto.MandatorId;
            // The image, the texts and the contact are copied only as ids; the objects they point
            // at are not read here.
            model.ImageFileId = dto.ImageFileId;
            model.LocalizedTitleId = dto.LocalizedTitleId;
            model.LocalizedTitleForLearnersId = dto.LocalizedTitleForLearnersId;
            model.LocalizedDescriptionId = dto.LocalizedDescriptionId;
            model.ContactId = dto.ContactId;
            model.Tag = dto.Tag;
            model.IsLinkGenerated = dto.IsLinkGenerated;
            model.SortOrder = dto.SortOrder;
            // The audit columns are copied as stored, both the display names and the user ids,
            // with no conversion.
            model.Created = dto.Created;
            model.CreatedBy = dto.CreatedBy;
            model.CreatedByUserId = dto.CreatedByUserId;
            model.Modified = dto.Modified;
            model.ModifiedBy = dto.ModifiedBy;
            model.ModifiedByUserId = dto.ModifiedByUserId;
            model.Deleted = dto.Deleted;
            model.DeletedBy = dto.DeletedBy;
            model.DeletedByUserId = dto.DeletedByUserId;
            return Result.Ok();
        }
    }
}
