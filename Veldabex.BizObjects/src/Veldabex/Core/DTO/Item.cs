/*
 * Carries one item row between the business code and the save and version procedures, with no
 * logic of its own. Flags come in three types, byte, int and bool, and the nullable properties are
 * the columns that may stay empty, so check a property's type before assigning it.
 */
using System;
using Veldabex.Core.Enums;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblItems as it is saved and versioned (sp_SaveItem, sp_CreateItemTempVersion).
    /// The byte and int flags hold 1 for true and 0 for false, as the table stores them.
    /// </summary>
    public class Item
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// A raw int, not the ItemType enum, so a cast is needed either way.
        /// </summary>
        public int ItemTypeId { get; set; }

        public byte IsExternal { get; set; }

        public int? LearningTypeId { get; set; }

        public string LearningContent { get; set; }

        public Guid? CertificateId { get; set; }

        /// <summary>
        /// A byte, while the next flag is an int; assigning an int expression here needs a cast.
        /// </summary>
        public byte IsAvailableForLearners { get; set; }

        public int IsVisibleInEducationCard { get; set; }

        public string Title { get; set; }

        public string TitleForLearners { get; set; }

        public string Tag { get; set; }

        public string Tag2 { get; set; }

        public string Description { get; set; }

        public int? LanguageId { get; set; }

        public int EducationTime { get; set; }

        public byte CanRescore { get; set; }

        public byte CanRescoreAfterExpiration { get; set; }

        public byte HasEducationTimePrecondition { get; set; }

        public int? OverrideInitialMonths { get; set; }

        public int? OverrideSpanMonths { get; set; }

        public int? OverrideAlertSpanMonths { get; set; }

        public int? Override2ndAlertSpanWeeks { get; set; }

        public int? RequalificationPeriodType { get; set; }

        public int? RequalificationSpanMonths { get; set; }

        /// <summary>
        /// These three template ids are not nullable, so an unset one holds Guid.Empty; the begin
        /// reminder id below can be null.
        /// </summary>
        public Guid FirstReminderVariantTemplateId { get; set; }

        public Guid SecondReminderVariantTemplateId { get; set; }

        public Guid ExpirationReminderVariantTemplateId { get; set; }

        public Guid? BeginReminderVariantTemplateId { get; set; }

        public int? RightGlobal { get; set; }

        /// <summary>
        /// Not nullable, so an unset owner reads as 0.
        /// </summary>
        public int OwnerId { get; set; }

        public int IsReadonly { get; set; }

        public bool IsLinkGenerated { get; set; }

        public bool IsInfoLinkGenerated { get; set; }

        public Guid? ImageFileId { get; set; }

        public string TrainerInfo { get; set; }

        public bool IsRateable { get; set; }

        public bool ShowRatingFromOthers { get; set; }

        public bool IsAvailableForEduCatalog { get; set; }

        public bool IsRestrictedByTargetGroup { get; set; }

        public decimal? Costs { get; set; }

        public string CancellationPolicy { get; set; }

        public string Requirements { get; set; }

        public Guid? ContactId { get; set; }

        public bool IsPermissionRequired { get; set; }

        public int? MaximumParticipants { get; set; }

        public int? RatingReminderWeeks { get; set; }

        public int? DeleteAfterYears { get; set; }

        /// <summary>
        /// Not nullable; an unset value holds the enum's zero value.
        /// </summary>
        public CertificationType CertificationType { get; set; }

        /// <summary>
        /// Narrow types: the interval takes at most 255 and the start year at most 32767, and both
        /// may be null.
        /// </summary>
        public byte? CertYearlyInterval { get; set; }

        public short? CertYearlyStartYear { get; set; }

        /// <summary>
        /// Each manager reminder pairs a nullable variant id with a nullable recipients number.
        /// </summary>
        public Guid? ManagerFirstReminderNotificationVariantId { get; set; }

        public int? ManagerFirstReminderNotificationRecipients { get; set; }

        public Guid? ManagerSecondReminderNotificationVariantId { get; set; }

        public int? ManagerSecondReminderNotificationRecipients { get; set; }

        public string ContentOwner { get; set; }

        public string InfoUrl { get; set; }

        /// <summary>
        /// Creation carries a name and a user id, modification only a name.
        /// </summary>
        public DateTime? Created { get; set; }

        public string CreatedBy { get; set; }

        public int? CreatedByUserId { get; set; }

        public DateTime? Modified { get; set; }

        public string ModifiedBy { get; set; }
    }
}
