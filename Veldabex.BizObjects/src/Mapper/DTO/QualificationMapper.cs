/*
 * Builds a Qualification DTO from a QualificationModel, failing through Result on null input. Only
 * the view-to-DTO direction is provided here, and no MandatorId is set.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using System;
    using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
    using Veldabex.Core;
    using Veldabex.Core.DTO;

    public static class QualificationMapper
    {
        public static Result<Qualification> MapViewToDto(QualificationModel model)
        {
            if (model == null)
                return Result.Fail<Qualification>("Can't map qualification from a null model");

            // A missing Id defaults to Guid.Empty and a missing Version defaults to 1.
            var dto = new Qualification()
            {
                Id = model.Id ?? Guid.Empty,
                Version = model.Version ?? 1,
                CodeKey = model.CodeKey,
                MinTime = model.MinTime,
                MinTimeYearly = model.MinTimeYearly,
                QualificationPeriodMonths = model.QualificationPeriodMonths,
                QualificationPeriodBeginning = (byte)model.QualificationPeriodBeginning,
                UserQualificationPeriodsStarted = model.UserQualificationPeriodsStarted,
                RollingPeriodMonths = model.RollingPeriodMonths,
                SaveEducationTimeFromTransitionalYear = model.SaveEducationTimeFromTransitionalYear,
                AssignedTargetGroups = model.AssignedTargetGroups,
                ItemsAssigned = model.ItemsAssigned,
                Exchangers = model.Exchangers
            };

            return Result.Ok<Qualification>(dto);
        }
    }
}
