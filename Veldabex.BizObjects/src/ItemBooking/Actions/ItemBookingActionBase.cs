using Veldabex.Core;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// Common base of booking actions; holds the booking context and the registrar that records
    /// state changes.
    /// </summary>
    public abstract class ItemBookingActionBase : IItemBookingActionBase
    {
        /// <summary>
        ///  Gets the type of the action.
        /// </summary>
        public abstract BOUserItemBookings.ActionType ActionType { get; }

        /// <summary>
        /// Booking context
        /// </summary>
        public IItemBookingContext BookingContext
        {
            get { return _bookingContext; }
        }

        /// <summary>
        /// Gets a value indicating whether this action can be executed.
        /// </summary>
        public abstract bool CanExecute { get; }

        /// <summary>
        /// Gets the Item booking action registrar instance
        /// </summary>
        public IItemBookingActionRegistrar Registrar
        {
            get { return _registrar; }
        }

        /// <summary>
        /// Executes this booking action.
        /// </summary>
        public abstract Result<ItemBookingActionResult> Execute();

        private readonly IItemBookingContext _bookingContext;
        private readonly IItemBookingActionRegistrar _registrar;

        /// <summary>
        /// Initialize base action
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        public ItemBookingActionBase(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar)
        {
            _bookingContext = bookingContext;
            _registrar = registrar;
        }
    }
}
