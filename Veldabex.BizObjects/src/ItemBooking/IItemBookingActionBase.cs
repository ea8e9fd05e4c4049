using Veldabex.Core;

namespace Veldabex.BizObjects.ItemBooking
{
    /// <summary>
    /// One booking action over a booking context.
    /// </summary>
    public interface IItemBookingActionBase
    {
        BOUserItemBookings.ActionType ActionType { get; }

        IItemBookingContext BookingContext { get; }

        bool CanExecute { get; }

        Result<ItemBookingActionResult> Execute();
    }
}
