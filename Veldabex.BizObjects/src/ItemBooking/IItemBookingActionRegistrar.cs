namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// Records what a booking action did: the user's request, its booking status and the direct
    /// assignment of the item.
    /// </summary>
    public interface IItemBookingActionRegistrar
    {
        bool RegisterUserItemRequest(IItemBookingContext bookingContext, BookingState state, int executingUserId);

        bool RegisterUserItemBookingStatus(IItemBookingContext bookingContext, BookingState state, int executingUserId);

        bool RegisterDirectAssignment(IItemBookingContext bookingContext);

        bool UnregisterDirectAssignment(int userId, System.Guid itemId);
    }
}
