/*
 * Translates learning modules between ModuleModel and the Module DTO, returning Result failures on
 * null input instead of throwing. The view-to-DTO direction copies scheduling, scoring,
 * notification and display settings, taking the mandator and the count-all-titles flag from the
 * caller. The DTO-to-view direction maps the shared Item first through ItemMapper, then overlays
 * the module fields, converting the stored scoring mode and notification flags back to view types.
 */
using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Extensions;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Mapper.DTO
{
    public static class ModuleMapper
    {
        public static Result<Module> MapViewToDto(ModuleModel model, System.Guid mandatorId, bool countAllTrainingTitlesForStatus)
        {
            if (model == null)
                return Result.Fail<Module>($"Can't map from a null model");

            // Id defaults to Guid.Empty and Version defaults to 1 when absent. ScoringMode is
            // stored as its integer enum value. CountAllTrainingTitlesForStatus is the parameter,
            // not a model value, and MapDtoToView reads neither it nor SortOrder back.
            var dto = new Module()
            {
                Id = model.Id ?? System.Guid.Empty,
                MandatorId = mandatorId,
                Version = model.Version ?? 1,
                SortOrder = model.SortOrder,
                TimeRestrictionType = model.TimeRestrictionType,
                AvailableFromWeeks = model.AvailableFromWeeks,
                AvailableToWeeks = model.AvailableToWeeks,
                AvailableFrom = model.AvailableFrom,
                AvailableTo = model.AvailableTo,
                ScoringMode = (int)model.ScoringMode,
                AddItemScoreToModuleScore = model.AddItemScoreToModuleScore,
                Participants = model.Participants,
                CourseUnits = model.CourseUnits,
                Trainers = model.Trainers,
                IsCurriculum = model.IsCurriculum,
                Target = model.Target,
                ShowInAppointments = model.ShowInAppointments,
                NotificationEnabled = model.NotificationEnabled,
                NotificationStartWeeks = model.NotificationStartWeeks,
                NotificationEndWeeks = model.NotificationEndWeeks,
                RepeatNotificationInWeeks = model.RepeatNotificationInWeeks,
                AvailabilityNotificationEnabled = model.AvailabilityNotificationEnabled,
                CountAllTrainingTitlesForStatus = countAllTrainingTitlesForStatus,
                ViewMode = model.ViewMode,
                LearningPathBackgroundType = model.LearningPathBackgroundType,
                ChatId = model.ChatId
            };

            return Result.Ok<Module>(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<ModuleModel> MapDtoToView(Module dto, Item itemDto)
        {
            // Fails only when both sources are null. Either one alone still produces a partially
            // filled model, and a failed item mapping returns a generic failure.
            if (dto is null && itemDto is null)
                return Result.Fail<ModuleModel>("Both source DTOs are null, mapping failed.");

            ModuleModel model = new ModuleModel();

            if (itemDto is not null)
            {
                Result<ItemModel> itemMapResult = ItemMapper.MapDtoToView(itemDto);

                if (itemMapResult.Failure)
                    return Result.Fail<ModuleModel>("Item mapping failed");

                // Runs before the module fields below, so for properties both sources carry, the
                // module's value overwrites the copied item value.
                Reflection.CopyProperties(itemMapResult.Value, model);
            }

            if (dto is not null)
            {
                model.TimeRestrictionType = dto.TimeRestrictionType;
                model.AvailableFromWeeks = dto.AvailableFromWeeks;
                model.AvailableToWeeks = dto.AvailableToWeeks;
                model.AvailableFrom = dto.AvailableFrom;
                model.AvailableTo = dto.AvailableTo;
                // The stored integer is read through .Value and cast back to BOItems.ScoringMode,
                // which reverses the (int) cast in MapViewToDto.
                model.ScoringMode = (BOItems.ScoringMode)dto.ScoringMode.Value;
                model.AddItemScoreToModuleScore = dto.AddItemScoreToModuleScore;
                model.Participants = dto.Participants;
                model.CourseUnits = dto.CourseUnits;
                model.Trainers = dto.Trainers;
                model.Target = dto.Target;
                model.IsCurriculum = dto.IsCurriculum;
                model.ShowInAppointments = dto.ShowInAppointments;
                // Both notification flags pass through the GetBool extension before reaching the
                // view, while MapViewToDto assigns the view values directly.
                model.NotificationEnabled = dto.NotificationEnabled.GetBool();
                model.NotificationStartWeeks = dto.NotificationStartWeeks;
                model.NotificationEndWeeks = dto.NotificationEndWeeks;
                model.RepeatNotificationInWeeks = dto.RepeatNotificationInWeeks;
                model.AvailabilityNotificationEnabled = dto.AvailabilityNotificationEnabled.GetBool();
                model.ViewMode = dto.ViewMode;
                model.LearningPathBackgroundType = dto.LearningPathBackgroundType;
                model.ChatId = dto.ChatId;
            }

            return Result.Ok<ModuleModel>(model);
        }
    }


}
