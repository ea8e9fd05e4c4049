using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblItems: stages a temporary version of an item, removes it again on
    /// rollback, and runs the steps that follow a committed change of its certification.
    /// </summary>
    public interface IItemData
    {
        Result<Core.DTO.Item> CreateTempVersion(Core.DTO.Item item, int currentUserId);

        bool RemoveTempVersion(Guid id, int version);

        Result ResetItemRequalification(Guid itemId);

        Result ClearCalendarYearlyNotificationDates(Guid item_id);
    }
}
