/*
 * Creates booking contexts and booking actions for training items. The collaborators are either
 * built from default concrete types or passed in through the second constructor. Every action
 * created gets the same registrar instances, and the optional free-seat count reaches only the
 * approval action. Unsupported action types throw.
 */
using System;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.ItemBooking
{
    public class TrainingBookingActionFactory : IItemBookingActionFactory
    {
        /// <summary>
        /// An optional seat limit handed to the approval action; it is null when not given.
        /// </summary>
        private readonly int? _freeSeats;
        public IAppUser ExecutingUser { get; private set; }
        public IActionExecutingUser TrainingActionExecutingUser { get; private set; }
        public IItemBookingActionRegistrar BookingRegistrar { get; private set; }
        public ITrainingActionRegistrar TrainingActionRegistrar { get; private set; }
        /// <summary>
        /// Unlike the other collaborators, this one has a public setter, so the mail factory can be
        /// swapped after construction and before CreateAction.
        /// </summary>
        public IMailSenderFactory<ITrainingActionContext> MailSenderFactory { get; set; }

        public TrainingBookingActionFactory(IAppUser executingUser, int? freeSeats = null)
        {
            ExecutingUser = executingUser;
            // This constructor creates the concrete executing-user, registrar and mail factory
            // types itself. The other constructor takes them as interfaces instead.
            TrainingActionExecutingUser = new ActionExecutingUser();
            BookingRegistrar = new ItemBookingActionRegistrar();
            TrainingActionRegistrar = new TrainingActionRegistrar();
            MailSenderFactory = new TrainingMailFactory();
            _freeSeats = freeSeats;
        }

        public TrainingBookingActionFactory(IAppUser executingUser, IActionExecutingUser trainingActionExecutingUser, 
            IItemBookingActionRegistrar bookingRegistrar, ITrainingActionRegistrar trainingActionRegistrar, 
            IMailSenderFactory<ITrainingActionContext> trainingMailSenderFactory, int? freeSeats = null)
        {
            ExecutingUser = executingUser;
            TrainingActionExecutingUser = trainingActionExecutingUser;
            BookingRegistrar = bookingRegistrar;
            TrainingActionRegistrar = trainingActionRegistrar;
            MailSenderFactory = trainingMailSenderFactory;
            _freeSeats = freeSeats;
        }

        public IItemBookingContext CreateBookingContext(int userId, int userLanguageId, Guid itemId, BookingState state, Guid mandatorId, string reason, string expectations, BOTraining.OvernightOption overnightOption, Guid? organisationUnitId = null, int? alternateManagerId = null)
        {
            // No training data or mail recipient is given here. itemId is passed as the item and
            // again further along the argument list, and the organizer argument is null.
            return new TrainingItemBookingContext(userId, userLanguageId, itemId, state, ExecutingUser, reason, expectations, overnightOption, null, null, organisationUnitId, null, null, itemId, null, alternateManagerId);
        }

        public IItemBookingContext CreateBookingContext(int userId, int userLanguageId, Guid itemId, BookingState state, string reason, string expectations, BOTraining.OvernightOption overnightOption, TrainingActionContextData trainingData, MailRecipient trainingMailRecipient, Guid? organisationUnitId = null, int? alternateManagerId = null)
        {
            // trainingData must not be null, because its OrganizerId is read while building the
            // context. The overload above passes no training data.
            return new TrainingItemBookingContext(userId, userLanguageId, itemId, state, ExecutingUser,
                reason, expectations, overnightOption, trainingData, trainingMailRecipient, organisationUnitId, null, null, itemId, trainingData.OrganizerId, alternateManagerId);
        }

        public IItemBookingActionBase CreateAction(IItemBookingContext bookingContext,
            BOUserItemBookings.ActionType actionType)
        {
            // Only APPROVE gets the training-specific action with the training registrar,
            // executing user, mail factory and seat count. DENY, REMOVE and REQUEST use the
            // generic item actions, with DENY and REQUEST tagged as TRN.
            switch (actionType)
            {
                case BOUserItemBookings.ActionType.APPROVE:
                    return new TrainingActionAdminBookingApprovals(bookingContext, BookingRegistrar,
                        TrainingActionRegistrar, TrainingActionExecutingUser, MailSenderFactory, _freeSeats);
                case BOUserItemBookings.ActionType.DENY:
                    return new ItemBookingDenyAction(bookingContext, BookingRegistrar, ItemType.TRN);
                case BOUserItemBookings.ActionType.REMOVE:
                    return new ItemBookingRemoveAction(bookingContext, BookingRegistrar);
                case BOUserItemBookings.ActionType.REQUEST:
                    return new ItemBookingRequestAction(bookingContext, BookingRegistrar, ItemType.TRN);
                default:
                    // Any other action type, including CURRICULUM_BOOKING, is not created by this
                    // factory.
                    throw new NotImplementedException();
            }
        }
    }
}
