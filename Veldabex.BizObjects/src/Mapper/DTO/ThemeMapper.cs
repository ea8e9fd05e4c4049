/*
 * Builds a new Theme DTO from the edited model for the given mandator, wrapped in a Result that
 * fails only when the model is null.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using Core;
    using Core.DTO;
    using Veldabex.Web.Model.AdminTool.ContentManagement;

    /// <summary>
    /// Maps a ThemeModel to the Theme DTO that is versioned.
    /// </summary>
    public static class ThemeMapper
    {
        public static Result<Theme> MapViewToDto(ThemeModel model, System.Guid mandatorId)
        {
            if (model == null)
                return Result.Fail<Theme>("Can't map from a null model");

            // A model with no Id maps to Guid.Empty and one with no Version to 1, so a fresh theme
            // gives Id Guid.Empty, Version 1; MandatorId always comes from the argument.
            var dto = new Theme()
            {
                Id = model.Id ?? System.Guid.Empty,
                MandatorId = mandatorId,
                Version = model.Version ?? 1,
                FolderName = model.FolderName,
                PlayerId = model.PlayerId,
                ThemeWidth = model.ThemeWidth,
                ThemeHeight = model.ThemeHeight
            };

            return Result.Ok(dto);
        }
    }
}
