using System.Transactions;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.ItemBooking.Actions
{
    /// <summary>
    /// Removes a booking request that is in progress, denied or restarting; no mail is sent.
    /// </summary>
    public class ItemBookingRemoveAction : ItemBookingActionBase
    {
        private readonly IActionExecutingUser _executingUser;

        /// <summary>
        /// Initializes item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        public ItemBookingRemoveAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar) : base(bookingContext, registrar)
        {
            _executingUser = new ActionExecutingUser();
        }

        /// <summary>
        /// Initializes item booking action by assigning member variable values
        /// </summary>
        /// <param name="bookingContext">Booking context</param>
        /// <param name="registrar">Booking action registrar</param>
        /// <param name="executingUser">ActionExecutingUser object instance.</param>
        public ItemBookingRemoveAction(IItemBookingContext bookingContext, IItemBookingActionRegistrar registrar,
            IActionExecutingUser executingUser) : base(bookingContext, registrar)
        {
            _executingUser = executingUser;
        }

        #region Public override methods

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public override BOUserItemBookings.ActionType ActionType
        {
            get { return BOUserItemBookings.ActionType.REMOVE; }
        }

        /// <summary>
        /// Gets a value indicating whether this action can be executed.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                return BookingContext.State == BookingState.InProgress ||
                       BookingContext.State == BookingState.Denied ||
                       BookingContext.State == BookingState.Restart;
            }
        }

        /// <summary>
        /// Executes this booking action.
        /// </summary>
        public override Result<ItemBookingActionResult> Execute()
        {
            if (!CanExecute)
            {
                return Result.Fail<ItemBookingActionResult>("Action cannot currently be exected (CanExecute == false)");
            }

            int executingUserId = _executingUser.UserId(BookingContext.ExecutingUserLogon);

            bool success;

            // Request and booking status are recorded as removed together, or not at all.
            using (TransactionScope trans = new TransactionScope())
            {
                success = Registrar.RegisterUserItemRequest(BookingContext, BookingState.Removed, executingUserId);

                if (success)
                {
                    success = Registrar.RegisterUserItemBookingStatus(BookingContext, BookingState.Removed, executingUserId);
                }

                if (success)
                {
                    trans.Complete();
                }
            }

            return !success ?
                Result.Fail<ItemBookingActionResult>("Failed to execute item booking remove action.") :
                Result.Ok(new ItemBookingActionResult());
        }

        #endregion
    }
}
