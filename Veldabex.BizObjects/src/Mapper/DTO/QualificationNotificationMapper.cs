/*
 * Converts qualification notification settings between QualificationNotificationModel and the
 * QualificationNotification DTO in both directions. Each direction reads one source and fails
 * through Result when it is null. NotificationType is stored as an int and cast back to
 * QualificationNotificationPeriodType for the view. The class is not static, but both methods are,
 * so no instance is needed.
 */
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mapper.DTO
{
    public class QualificationNotificationMapper
    {
        public static Result<QualificationNotification> MapViewToDto(QualificationNotificationModel model)
        {
            if (model == null)
                return Result.Fail<QualificationNotification>("Can't map from a null model");

            // Id is copied as is, with no Guid.Empty fallback as in the other mappers here. The
            // type is flattened to its integer value.
            var dto = new QualificationNotification
            {
                Id = model.Id,
                QualificationId = model.QualificationId,
                MailTemplateId = model.MailTemplateId,
                LastModifiedByUserId = model.LastModifiedByUserId,
                LastModifiedDate = model.LastModifiedDate,
                NotificationType = (int)model.NotificationType,
                NotificationDate = model.NotificationDate,
                NotificationReccuringDate = model.NotificationReccuringDate,
                NotificationWeeks = model.NotificationWeeks
            };

            return Result.Ok(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<QualificationNotificationModel> MapDtoToView(QualificationNotification dto)
        {
            if (dto is null)
                return Result.Fail<QualificationNotificationModel>("DTO is null, mapping failed.");

            // The view also gets MailTemplateCodeKey, LastModifiedBy and IsVariantTemplate, which
            // MapViewToDto never writes back, so these only flow from DTO to view.
            var model = new QualificationNotificationModel
            {
                Id = dto.Id,
                QualificationId = dto.QualificationId,
                MailTemplateId = dto.MailTemplateId,
                MailTemplateCodeKey = dto.MailTemplateCodeKey,
                LastModifiedBy = dto.LastModifiedBy,
                LastModifiedByUserId = dto.LastModifiedByUserId,
                LastModifiedDate = dto.LastModifiedDate,
                NotificationType = (Core.Enums.QualificationNotificationPeriodType)dto.NotificationType,
                NotificationDate = dto.NotificationDate,
                NotificationReccuringDate = dto.NotificationReccuringDate,
                NotificationWeeks = dto.NotificationWeeks,
                IsVariantTemplate = dto.IsVariantTemplate
            };

            return Result.Ok(model);
        }
    }
}
