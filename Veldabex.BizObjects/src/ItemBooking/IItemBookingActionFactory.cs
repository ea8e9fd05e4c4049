namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// Creates the booking action of a type for a booking context.
    /// </summary>
    public interface IItemBookingActionFactory
    {
        IItemBookingActionBase CreateAction(IItemBookingContext bookingContext, BOUserItemBookings.ActionType actionType);
    }
}
