using System;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// What an item booking mail is written from: the item, the affected user and the mandator
    /// whose template and language are used.
    /// </summary>
    public interface IItemActionContext
    {
        Guid ItemId { get; }

        int UserId { get; }

        int MailLanguageId { get; }

        Mandator Mandator { get; }

        ItemActionContextData ItemData { get; }

        string Reason { get; set; }

        string Expectations { get; set; }
    }
}
