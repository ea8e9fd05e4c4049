namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// State of a user's request for an item, as stored with the request and its booking status.
    /// The SNN_ names are the codes of the same states.
    /// </summary>
    public enum BookingState
    {
        Undefined = 0,
        S00_NONE = Undefined,
        Request = 1,
        S01_REQUEST = Request,
        Processing = 2,
        InProgress = Processing,
        S02_IN_PROGRESS = Processing,
        Booked = 3,
        S03_BOOKED = Booked,
        Approved = 4,
        S04_APPROVED = Approved,
        Denied = 5,
        S05_DENIED = Denied,
        Removed = 6,
        S06_REMOVED = Removed,
        Expired = 7,
        S07_EXPIRED = Expired,
        Direct = 8,
        S08_DIRECT = Direct,
        DirectCancelled = 9,
        S09_DIRECT_CANCELLED = DirectCancelled,
        Restart = 10,
        S10_RESTART = Restart
    }
}
