/*
 * Converts content objects between ObjectModel and Core.DTO.Object with no shared Item merge. Each
 * direction reads a single source and fails through Result when it is null. ObjectType travels as
 * an int and is cast to BOObjects.ObjectType on the way back.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
    using Veldabex.Core;

    public static class ObjectMapper
    {

        //Maps from ViewModell to DTO
        public static Result<Core.DTO.Object> MapViewToDto(ObjectModel model, System.Guid mandatorId)
        {
            if (model == null)
                return Result.Fail<Core.DTO.Object>($"Can't map from a null ObjectModel.");

            // A missing Version becomes the default of its type (0 if numeric) rather than 1 as in
            // the other mappers here. Id still falls back to Guid.Empty.
            var dto = new Core.DTO.Object()
            {
                Id = model.Id ?? System.Guid.Empty,
                MandatorId = mandatorId,
                Title = model.Title,
                TitleForLearners = model.TitleForLearners,
                ObjectType = (int)model.Type,
                Description = model.Description,
                Version = model.Version ?? default
            };

            return Result.Ok<Core.DTO.Object>(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<ObjectModel> MapDtoToView(Core.DTO.Object obj)
        {
            if (obj is null)
                return Result.Fail<ObjectModel>("Can't map from a null object.");

            var model = new ObjectModel()
            {
                Id = obj.Id,
                MandatorId = obj.MandatorId,
                Title = obj.Title,
                TitleForLearners = obj.TitleForLearners,
                Type = (BOObjects.ObjectType)obj.ObjectType,
                Description = obj.Description,
                Version = obj.Version
            };

            return Result.Ok(model);
        }
    }
}
