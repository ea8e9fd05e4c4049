using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblItems, with the resets that follow a committed item change: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IItemData
    {
        Result<Core.DTO.Item> CreateTempVersion(Core.DTO.Item item, int currentUserId);

        bool RemoveTempVersion(Guid id, int version);

        Result ResetItemRequalification(Guid itemId);

        Result ClearCalendarYearlyNotificationDates(Guid item_id);
    }
}
