namespace Veldabex.BizObjects.Mapper.DTO
{
    using Core;
    using Core.DTO;
    using Veldabex.BizObjects.Model.AdminTool.UserManagement;

    /// <summary>
    /// Maps a TargetGroupModel to the TargetGroup DTO that is versioned; owner and global right
    /// come from the model's authorization (the new owner when one is set).
    /// </summary>
    public static class TargetGroupMapper
    {
        public static Result<TargetGroup> MapViewToDto(TargetGroupModel model, System.Guid mandatorId, int currentUserId)
        {
            if (model == null)
                return Result.Fail<TargetGroup>("Can't map from a null model");

            var dto = new TargetGroup()
            {
                Id = model.Id,
                VersioningId = model.VersioningId,
                Version = model.Version ?? 1,
                MainVersion = model.MainVersion,
                MandatorId = mandatorId,
                Title = model.Title,
                TitleForLearnersAdmin = model.TitleForLearners,
                Description = model.Description,
                NoTestExpirationAlert = model.ShouldSendMailForReQualificationAndReCertificationToUsersInTG,
                VisibleOnStartPage = model.VisibleOnStartPage,
                OwnerId = (model.Authorization.NewOwnerId > 0) ? model.Authorization.NewOwnerId : model.Authorization.OwnerId,
                RightGlobal = model.Authorization.Global,
                CurrentUserId = currentUserId
            };

            return Result.Ok(dto);
        }
    }
}
