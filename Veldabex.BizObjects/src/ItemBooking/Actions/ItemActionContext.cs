/*
 * Holds the learner, executing user, item, mandator and mail settings needed for item booking
 * mails. It is filled from explicit values, from an IItemBookingContext, or from a single IAppUser
 * acting on their own behalf. Item data and the mandator are loaded from the database on first
 * access and cached on the instance. Resource strings are resolved through that cached mandator.
 */
using System;
using System.Data;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    public class ItemActionContext : IItemActionContext, ICoordinatedMailContext
    {
        /// <summary>
        /// In this constructor Reason keeps its empty-string default, and the mandator and item
        /// data load lazily later.
        /// </summary>
        public ItemActionContext(Guid itemId, Guid mandatorId, int userId, int userLanguageId, int executingUserId, string executingUserLogon, string expectations, DateTime? dateToSend = null, int? alternateManagerId = null)
        {
            ItemId = itemId;
            MandatorId = mandatorId;
            UserId = userId;
            MailLanguageId = userLanguageId;
            Expectations = expectations;
            ExecutingUserId = executingUserId;
            ExecutingUserLogon = executingUserLogon;
            _dateToSend = dateToSend;
            AlternateManagerId = alternateManagerId;
        }

        /// <summary>
        /// Copies the booking context field by field. Reason here replaces the empty default with
        /// whatever the context holds.
        /// </summary>
        public ItemActionContext(IItemBookingContext context, DateTime? dateToSend = null)
        {
            ItemId = context.ItemId;
            MandatorId = context.MandatorId;
            UserId = context.UserId;
            MailLanguageId = context.MailLanguageId;
            Expectations = context.Expectations;
            ExecutingUserId = context.ExecutingUserId;
            ExecutingUserLogon = context.ExecutingUserLogon;
            AlternateManagerId = context.AlternateManagerId;
            _reason = context.Reason;
            _dateToSend = dateToSend;
        }
        /// <summary>
        /// The app user is both the affected user and the executing user. AlternateManagerId stays
        /// null and Reason stays empty.
        /// </summary>
        public ItemActionContext(Guid itemId, IAppUser appUser, string expectations, DateTime? dateToSend = null)
        {
            ItemId = itemId;
            MandatorId = appUser.MandantId;
            UserId = appUser.UserId;
            MailLanguageId = appUser.LanguageId;
            Expectations = expectations;
            ExecutingUserId = appUser.UserId;
            ExecutingUserLogon = appUser.LogonName;
            _dateToSend = dateToSend;
        }

        public int UserId { get; private set; }
        public int MailLanguageId { get; private set; }
        public string ExecutingUserLogon { get; set; }
        public int ExecutingUserId { get; set; }

        public string Expectations { get; set; }

        public ItemActionContextData ItemData
        {
            get
            {
                // If GetItemData returns no row, the field stays null, so every later access
                // returns null and queries the database again.
                if (_itemData == null)
                {
                    DataRow row = BOItems.GetItemData(ItemId, null);
                    if (row != null)
                    {
                        _itemData = new ItemActionContextData();
                        _itemData.Title = row["title"].ToString();
                        // Optional columns are copied only when they are not DBNull; otherwise
                        // those properties keep their defaults.
                        if (!row.IsNull("titleForLearners"))
                        {
                            _itemData.TitleForLearners = row["titleForLearners"].ToString();
                        }
                        if (!row.IsNull("tag"))
                        {
                            _itemData.Tag = row["tag"].ToString();
                        }
                        // The column value is cast directly from the row to ItemType.
                        _itemData.ItemType = (ItemType)row["itemType_id"];
                    }
                }

                return _itemData;
            }
            private set
            {
                _itemData = value;
            }
        }

        public Guid ItemId { get; private set; }

        public Guid MandatorId { get; private set; }

        public UserBasicDetails AffectedUserDetails { get; set; }

        public string Reason
        {
            get => _reason;
            set => _reason = value;
        }

        public string UrlRoot { get; set; }

        public string NotificationUserList { get; set; }

        /// <summary>
        /// Lazy load mandator based on the current mandator id
        /// </summary>
        public Mandator Mandator
        {
            get
            {
                // Loaded on first access only; later reads reuse the same Mandator even if
                // MandatorId could no longer match.
                if (_mandator == null)
                {
                    _mandator = BOMandator.GetMandator(MandatorId);
                }

                return _mandator;
            }
        }

        public DateTime? DateToSend => _dateToSend;

        public string ResourceLookup(int languageId, string resourceKey)
        {
            // Calling this triggers the lazy mandator load if nothing has loaded it yet.
            return Mandator.ResourceString(languageId, resourceKey);
        }
        public int? AlternateManagerId { get; set; }
        #region Private members

        private ItemActionContextData _itemData;
        private Mandator _mandator;
        private DateTime? _dateToSend;
        /// <summary>
        /// Starts as an empty string, so Reason is never null unless a constructor or the setter
        /// assigns null.
        /// </summary>
        private string _reason = string.Empty;

        #endregion
    }
}
