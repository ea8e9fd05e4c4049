/*
 * Carries one notification rule of a qualification: its mail template and timing. It resolves a
 * readable template name for display and for the action log.
 */
using System;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class QualificationNotificationModel
    {
        #region Members
        
        private bool isVariantTemplate;

        #endregion

        public Guid Id { get; set; }

        public Guid QualificationId { get; set; }

        public Guid MailTemplateId { get; set; }

        public string MailTemplateCodeKey { get; set; }

        public QualificationNotificationPeriodType NotificationType { get; set; }

        public DateTime? NotificationDate { get; set; }

        public DateTime? NotificationReccuringDate { get; set; }

        public int? NotificationWeeks { get; set; }

        public int LastModifiedByUserId { get; set; }

        public string LastModifiedBy { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        [NotViewEquatable]
        public bool IsVariantTemplate
        {
            get => this.isVariantTemplate;
            set => this.isVariantTemplate = value;
        }

        #region public methods

        /// <summary>
        /// A variant template shows its code key directly. Other templates are looked up by code
        /// key in the user's mandator and language.
        /// </summary>
        public string GetMailTemplateDisplayName(AppUser appUser)
        {
            if (!this.IsVariantTemplate)
                return this.GetMailTemplateNameByCodeKey(appUser);
            return this.MailTemplateCodeKey;
        }

        /// <summary>
        /// For a non-variant template the log text is the code key followed by the looked-up name
        /// in parentheses, as "KEY (Name)". A variant template gives only the key.
        /// </summary>
        public string GetMailTemplateNameForActionLog(AppUser currentUser)
        {
            if (!this.IsVariantTemplate)
                return $"{this.MailTemplateCodeKey} ({GetMailTemplateNameByCodeKey(currentUser)})";
            return $"{this.MailTemplateCodeKey}";
        }
        #endregion

        #region private methods

        private string GetMailTemplateNameByCodeKey(AppUser appUser)
        {
            return BOMailTemplates.GetTemplateNameForCodekey(appUser.Mandator, appUser.LanguageId, this.MailTemplateCodeKey);
        }
        #endregion

    }
}
