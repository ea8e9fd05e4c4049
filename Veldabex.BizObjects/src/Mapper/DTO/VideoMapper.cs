/*
 * Builds a new Video DTO from the edited model for the given mandator, wrapped in a Result that
 * fails only when the model is null.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using Core;
    using Core.DTO;
    using Veldabex.Web.Model.AdminTool.ContentManagement;

    /// <summary>
    /// Maps a VideoModel to the Video DTO that is versioned.
    /// </summary>
    public static class VideoMapper
    {
        public static Result<Video> MapViewToDto(VideoModel model, System.Guid mandatorId)
        {
            if (model == null)
                return Result.Fail<Video>("Can't map from a null model");

            // A model with no Id maps to Guid.Empty and one with no Version to 1; MandatorId
            // always comes from the argument.
            var dto = new Video()
            {
                Id = model.Id ?? System.Guid.Empty,
                MandatorId = mandatorId,
                Version = model.Version ?? 1,
                FolderName = model.FolderName,
                FileName = model.FileName
            };

            return Result.Ok(dto);
        }
    }
}
