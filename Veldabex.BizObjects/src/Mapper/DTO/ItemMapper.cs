/*
 * Converts one learning item between the admin content-management form model and the storage
 * record, in both directions, and wraps each outcome in a Result instead of throwing for a null
 * input. The form-to-record path takes the mandator id from its caller, fills gaps with fixed
 * fallbacks and turns each yes/no flag into a 0 or 1 byte. The record-to-form path reverses those
 * flags and rebuilds owner and right on an Authorization object. ModuleMapper.MapDtoToView calls
 * the record-to-form path first and copies its result onto a ModuleModel with
 * Reflection.CopyProperties. The class has no fields, so neither method keeps state between calls.
 */
using System;
using WELRODOR.Utils;
using Veldabex.BizObjects.Authorization;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Mapper.DTO
{
    /// <summary>
    /// Maps between ItemModel and the Item DTO, which the other mappers reuse for the shared item
    /// fields.
    /// </summary>
    public static class ItemMapper
    {
        /// <summary>
        /// Builds the record in a single object initializer, so every field is read from the model
        /// in one pass and nothing is saved or looked up. The mandator id comes only from the
        /// parameter, never from the model. OwnerId prefers a pending owner change: with NewOwnerId
        /// 7 and OwnerId 42 the record gets 7, while NewOwnerId 0 or any negative value keeps 42.
        /// ItemType and Authorization.Global are stored as their underlying int values. The
        /// creation and modification fields are copied here even though MapDtoToView does not
        /// restore them.
        /// </summary>
        public static Result<Item> MapViewToDto(ItemModel model, Guid mandatorId)
        {
            // Only the model itself is checked. Returning here, before ModifiedData or
            // Authorization is touched, is what keeps a null input from throwing, and callers
            // receive the message through the failed Result.
            if (model == null)
                return Result.Fail<Item>(message: "Can't map from a null ItemModel.");

            // Substitutes ModifiedData.EmptyData when the model has none, so that Modified and
            // ModifiedBy can be read without a null check.
            ModifiedData mod = model.ModifiedData ?? ModifiedData.EmptyData;

            // Booleans are stored as bytes, with true becoming 1 and false becoming 0. A missing
            // Id becomes Guid.Empty and a missing Version becomes 1. Owner and right are read from
            // model.Authorization, so it must be non-null.
            var itemDto = new Item()
            {
                Id = model.Id ?? System.Guid.Empty,
                EducationTime = model.EducationTime,
                CanRescore = (byte)(model.CanRescore ? 1 : 0),
                HasEducationTimePrecondition = (byte)(model.HasEducationTimePrecondition ? 1 : 0),
                FirstReminderVariantTemplateId = model.FirstReminderVariantTemplateId,
                SecondReminderVariantTemplateId = model.SecondReminderVariantTemplateId,
                ExpirationReminderVariantTemplateId = model.ExpirationReminderVariantTemplateId,
                BeginReminderVariantTemplateId = model.BeginReminderVariantTemplateId,
                CanRescoreAfterExpiration = (byte)(model.CanRescoreAfterExpiration ? 1 : 0),
                CertificateId = model.CertificateId,
                Created = model.Created,
                CreatedBy = model.CreatedBy,
                CreatedByUserId = model.CreatedByUserId,
                Description = model.Description,
                IsAvailableForLearners = (byte)(model.IsAvailableForLearners ? 1 : 0),
                IsExternal = (byte)(model.IsExternal ? 1 : 0),
                IsInfoLinkGenerated = model.IsInfoLinkGenerated,
                IsLinkGenerated = model.IsLinkGenerated,
                IsVisibleInEducationCard = (byte)(model.IsVisibleInEducationCard ? 1 : 0),
                ItemTypeId = (int)model.ItemType,
                LanguageId = model.LanguageId,
                LearningContent = model.LearningContent,
                LearningTypeId = model.LearningTypeId,
                MandatorId = mandatorId,
                Modified = mod.Modified,
                ModifiedBy = mod.ModifiedBy,
                RequalificationPeriodType = model.RequalificationPeriodType,
                RequalificationSpanMonths = model.RequalificationSpanMonths,
                OverrideAlertSpanMonths = model.StatusOverrideAlertSpanMonths,
                Override2ndAlertSpanWeeks = model.StatusOverride2ndAlertSpanWeeks,
                OverrideSpanMonths = model.StatusOverrideSpanMonths,
                OverrideInitialMonths = model.StatusOverrideInitialSpanMonths,
                OwnerId = (model.Authorization.NewOwnerId > 0) ? model.Authorization.NewOwnerId : model.Authorization.OwnerId,
                RightGlobal = (int)model.Authorization.Global,
                Tag = model.Tag,
                Tag2 = model.Tag2,
                Title = model.Title,
                TitleForLearners = model.TitleForLearners,
                Version = model.Version ?? 1,
                ImageFileId = model.ImageFileId,
                TrainerInfo = model.TrainerInfo,
                IsRateable = model.IsRateable,
                ShowRatingFromOthers = model.ShowRatingFromOthers,
                IsAvailableForEduCatalog = model.IsAvailableForEduCatalog,
                IsRestrictedByTargetGroup = model.IsRestrictedByTargetGroup,
                Costs = model.Costs,
                CancellationPolicy = model.CancellationPolicy,
                Requirements = model.Requirements,
                ContactId = model.ContactId,

                IsPermissionRequired = model.IsPermissionRequired,
                MaximumParticipants = model.MaximumParticipants,

                DeleteAfterYears = model.DeleteAfterYears,

                RatingReminderWeeks = model.RatingReminderWeeks,
                CertificationType = model.CertificationType,
                CertYearlyInterval = model.CertYearlyInterval,
                CertYearlyStartYear = model.CertYearlyStartYear,

                ManagerFirstReminderNotificationVariantId = model.ManagerFirstReminderNotificationVariantId,
                ManagerFirstReminderNotificationRecipients = model.ManagerFirstReminderNotificationRecipients,
                ManagerSecondReminderNotificationVariantId = model.ManagerSecondReminderNotificationVariantId,
                ManagerSecondReminderNotificationRecipients = model.ManagerSecondReminderNotificationRecipients,

                ContentOwner = model.ContentOwner,
                InfoUrl = model.InfoUrl
            };

            // Reaching this point always gives a successful Result, because no field values are
            // validated: an empty Title or any span value passes through unchanged. A round trip
            // through MapDtoToView does not return the same model, because a null Version comes
            // back as 1 and a null Id comes back as Guid.Empty.
            return Result.Ok<Item>(itemDto);
        }

        /// <summary>
        /// Maps an Item DTO back to an ItemModel. Only a byte value of exactly 1 reads as true, so
        /// a stored 2 would come back as false.
        /// </summary>
        public static Result<ItemModel> MapDtoToView(Item item)
        {
            // A null item yields a failed Result, which the composite mappers turn into their own
            // "Item mapping failed".
            if (item is null)
                return Result.Fail<ItemModel>("Can't map from a null item.");

            // Authorization starts from DefaultAuthorization, and owner and right are then set on
            // it after construction.
            var itemModel = new ItemModel()
            {
                Id = item.Id,
                EducationTime = item.EducationTime,
                Authorization = Authorization.Authorization.DefaultAuthorization,
                CanRescore = item.CanRescore == 1,
                HasEducationTimePrecondition = item.HasEducationTimePrecondition == 1,
                FirstReminderVariantTemplateId = item.FirstReminderVariantTemplateId,
                SecondReminderVariantTemplateId = item.SecondReminderVariantTemplateId,
                ExpirationReminderVariantTemplateId = item.ExpirationReminderVariantTemplateId,
                BeginReminderVariantTemplateId = item.BeginReminderVariantTemplateId,
                CanRescoreAfterExpiration = item.CanRescoreAfterExpiration == 1,
                CertificateId = item.CertificateId,
                Description = item.Description,
                IsAvailableForLearners = item.IsAvailableForLearners == 1,
                IsExternal = item.IsExternal == 1,
                IsInfoLinkGenerated = item.IsInfoLinkGenerated,
                IsLinkGenerated = item.IsLinkGenerated,
                IsVisibleInEducationCard = item.IsVisibleInEducationCard == 1,
                ItemType = (Core.Enums.ItemType)item.ItemTypeId,
                LanguageId = item.LanguageId,
                LearningContent = item.LearningContent,
                LearningTypeId = item.LearningTypeId,
                RequalificationPeriodType = item.RequalificationPeriodType,
                RequalificationSpanMonths = item.RequalificationSpanMonths,
                StatusOverrideAlertSpanMonths = item.OverrideAlertSpanMonths,
                StatusOverride2ndAlertSpanWeeks = item.Override2ndAlertSpanWeeks,
                StatusOverrideSpanMonths = item.OverrideSpanMonths,
                StatusOverrideInitialSpanMonths = item.OverrideInitialMonths,
                Tag = item.Tag,
                Tag2 = item.Tag2,
                Title = item.Title,
                TitleForLearners = item.TitleForLearners,
                Version = item.Version,
                TrainerInfo = item.TrainerInfo,
                ImageFileId = item.ImageFileId,
                
                IsRateable = item.IsRateable,
                ShowRatingFromOthers = item.ShowRatingFromOthers,
                IsAvailableForEduCatalog = item.IsAvailableForEduCatalog,
                IsRestrictedByTargetGroup = item.IsRestrictedByTargetGroup,
                Costs = item.Costs,
                ContactId = item.ContactId,
                CancellationPolicy = item.CancellationPolicy,
                Requirements = item.Requirements,

                IsPermissionRequired = item.IsPermissionRequired,
                MaximumParticipants = item.MaximumParticipants,

                DeleteAfterYears = item.DeleteAfterYears,

                RatingReminderWeeks = item.RatingReminderWeeks,
                CertificationType = item.CertificationType,
                CertYearlyInterval = item.CertYearlyInterval,
                CertYearlyStartYear = item.CertYearlyStartYear,

                ManagerFirstReminderNotificationVariantId = item.ManagerFirstReminderNotificationVariantId,
                ManagerFirstReminderNotificationRecipients = item.ManagerFirstReminderNotificationRecipients,
                ManagerSecondReminderNotificationVariantId = item.ManagerSecondReminderNotificationVariantId,
                ManagerSecondReminderNotificationRecipients = item.ManagerSecondReminderNotificationRecipients,

                ContentOwner = item.ContentOwner,
                InfoUrl = item.InfoUrl
            };

            // This writes into the Authorization object obtained from DefaultAuthorization, so
            // whether other models see the change depends on what DefaultAuthorization returns.
            itemModel.Authorization.OwnerId = item.OwnerId;
            // RightGlobal is nullable; .Value throws InvalidOperationException when it is null
            // instead of returning a failed Result.
            itemModel.Authorization.Global = (Core.Enums.Right)item.RightGlobal.Value;

            // Success here means only that item was non-null and RightGlobal had a value. Created,
            // CreatedBy, CreatedByUserId, Modified, ModifiedBy and MandatorId are not assigned on
            // the model, so a caller that needs them must set them itself. ItemTypeId is cast
            // without a range check, so an id with no matching ItemType member stays a bare
            // numeric enum value instead of causing a failure.
            return Result.Ok(itemModel);
        }
    }
}
