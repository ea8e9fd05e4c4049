/*
 * Approves a pending training booking request and, when the course has no free seats, puts the
 * request on the waiting list instead. The free-seat count given at construction chooses the
 * action type and both mail templates. Execute checks the preconditions and, for a booking into an
 * MS Teams session or an online hybrid seat, adds the learner to the Teams meeting. It then
 * registers the booked state and the training action inside one transaction and sends the mails
 * before committing. If any step fails, the Teams attendees it added are removed in the background
 * and a prepared error result is returned.
 */
namespace Veldabex.BizObjects.TrainingActions.Actions
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using System.Transactions;
  using log4net;
  using Veldabex.BizObjects.ItemBooking;
  using Veldabex.BizObjects.ItemBooking.Actions;
  using Veldabex.BizObjects.Mail;
  using Veldabex.BizObjects.MsTeams;
  using Veldabex.BizObjects.TrainingActions;
  using Veldabex.BizObjects.VirtualClassRoom;
  using Veldabex.Core;

  /// <summary>
  ///   Action to approve booking request.
  /// </summary>
  [Serializable]
  public class TrainingActionAdminBookingApprovals : ItemBookingActionBase
  {
    #region Read-only Fields
    private readonly IActionExecutingUser _executingUser;
    private readonly ITrainingActionRegistrar _trainingActionRegistrar;
    private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

    /// <summary>
    ///   null if any number can book, 0 if course is full
    /// </summary>
    private readonly int? _freeSeats;
    #endregion

    #region Private Properties
    public ITrainingActionRegistrar TrainingActionRegistrar => this._trainingActionRegistrar;

    /// <summary>
    /// The type pattern does not match null, so a null context falls to the discard arm just as a
    /// wrong subclass does. Every member that reads this property therefore throws
    /// InvalidCastException rather than returning false, and that includes CanExecute.
    /// </summary>
    public TrainingItemBookingContext TrainingItemBookingContext => BookingContext switch
    {
      TrainingItemBookingContext TrainingBookingContext => TrainingBookingContext as TrainingItemBookingContext,
      _ => throw new InvalidCastException("Action created with wrong subclass of booking context")
    };


    /// <summary>
    /// This is true only when training data exists and the training is neither closed nor
    /// cancelled. An executing user must be present and hold the ProcessBookingConfirmPending
    /// function. The booking state must be neither S00_NONE nor S07_EXPIRED.
    /// </summary>
    public override bool CanExecute
    {
      get
      {
        return (this.TrainingItemBookingContext.TrainingData != null) &&
               !this.TrainingItemBookingContext.TrainingData.IsClosed &&
               !this.TrainingItemBookingContext.TrainingData.IsCancelled &&
               (this._executingUser != null) &&
               this._executingUser.UserHasFunction(userLogon: this.TrainingItemBookingContext.ExecutingUserLogon, Core.Enums.Function.ProcessBookingConfirmPending) &&
               (this.TrainingItemBookingContext.State != BookingState.S00_NONE) &&
               (this.TrainingItemBookingContext.State != BookingState.S07_EXPIRED);
      }
    }

    public override BOUserItemBookings.ActionType ActionType => BOUserItemBookings.ActionType.APPROVE;

    #endregion
    #region Private Members
    private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAdminBookingApprovals));

    /// <summary>
    /// Unlimited seats (null) and free seats choose the booking template; only a full course
    /// chooses the waiting-list template.
    /// </summary>
    private string AdminMailTemplateName => _freeSeats is null or > 0 ? "Learner.Trainings.Main.Command.BOOK" : "Learner.Trainings.Main.Command.WAIT";

    /// <summary>
    /// This follows the same seat rule as the admin template and the action type. For example, a
    /// freeSeats of null or 3 gives the learner approval notification and a BOOK action, while 0 or
    /// -1 gives the waitlist template and a WAIT action.
    /// </summary>
    private string UserMailTemplateName => _freeSeats is null or > 0 ? "Learner.Trainings.Main.User.Command.APPROVAL.LearnerNotification" : "Learner.EduCatalog.Main.Admin.Command.WAITLIST";

    // ReSharper disable once InconsistentNaming
    private BOTrainingAction.ActionType TrainingActionType => _freeSeats is null or > 0 ? BOTrainingAction.ActionType.BOOK : BOTrainingAction.ActionType.WAIT;

    #endregion

    #region Constructors
    public TrainingActionAdminBookingApprovals(IItemBookingContext trainingBookingContext,
                                               IItemBookingActionRegistrar registrar,
                                               ITrainingActionRegistrar trainingActionRegistrar,
                                               IActionExecutingUser executingUser,
                                               IMailSenderFactory<ITrainingActionContext> trainingActionMailManager,
                                               int? freeSeats)
      : base(trainingBookingContext, registrar)
    {
      this._executingUser = executingUser;
      this._trainingActionRegistrar = trainingActionRegistrar;
      this._trainingActionMailManager = trainingActionMailManager;
      this._freeSeats = freeSeats;
    }
    #endregion

    #region Public Methods
    public override Result<ItemBookingActionResult> Execute()
    {
      if (this.CanExecute == false)
        return Result.Fail<ItemBookingActionResult>("Action is not available currently.");

      if (this.TrainingItemBookingContext.ItemId == Guid.Empty)
        return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");

      if (!this.TrainingItemBookingContext.TrainingData.OrganizerId.HasValue)
        return Result.Fail<ItemBookingActionResult>("Training Organiser ID in context was null.");

      // Both senders and the mandator are resolved before the transaction opens, so the
      // notification step and the Teams rollback can use them.
      var adminMailSender = _trainingActionMailManager.GetMailSender(AdminMailTemplateName, TrainingItemBookingContext);
      var recipientMailSender = _trainingActionMailManager.GetMailSender(UserMailTemplateName, TrainingItemBookingContext);
      var sendingMandator = _executingUser.ActionMandator(TrainingItemBookingContext.MandatorId);
      var recipient = this.TrainingItemBookingContext.MailRecipient;


      var registrationResult = false;
      var userId = this._executingUser.UserId(BookingContext.ExecutingUserLogon);
      // A single failure result is built up front and returned both from the Teams validation
      // failure and from any failure during registration.
      var errorResult = Result.Fail<ItemBookingActionResult>(message: "Can not approve request for training {0} and user {1}", this.TrainingItemBookingContext.TrainingData.Title,
                                                             this.TrainingItemBookingContext.UserId);


      // These start empty so that the rollback check further down finds nothing to undo when the
      // Teams step is skipped.
      var attendeeChanges = new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>();
      var updatedAttendees = new List<Microsoft.Graph.MeetingParticipantInfo>();

      // MSTeams validations and preparations
      if (TrainingActionType == BOTrainingAction.ActionType.BOOK)
      {
        // Teams attendees are only added for a BOOK action, and only when the training is an MS
        // Teams session or the learner takes part online in a hybrid training. A waiting-list
        // action never touches the meeting.
        if (TrainingItemBookingContext.TrainingData.IsMsTeams || (TrainingItemBookingContext.TrainingData.IsHybrid && TrainingItemBookingContext.HybridParticipation == BOTraining.HybridParticipation.Online))
        {
          if (recipient != null)
          {
            var validator = new MsTeamsTrainingValidator();
            var addDiff = validator.TryAddingAttendees(
              sendingMandator.VeldabexSettings.Features.MSTeams,
              TrainingItemBookingContext.TrainingData.ExternalLink,
              new[] { this.TrainingItemBookingContext.UserId },
              out updatedAttendees);


            // A failure here returns before anything is registered, so no rollback is needed.
            if (!addDiff.Success)
            {
              log.Error(addDiff.Error ?? "Unknown error when trying to add recipient as attendee.");
              return errorResult;
            }

            attendeeChanges = addDiff.Value ?? new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>();

            // The recipient must appear in the changes under its user id, and that change must
            // also be among the updated attendees when compared by UPN and Azure id. If either
            // check fails, the call returns a successful result with a null value and the message
            // "Invalid Azure user", and nothing is registered.
            if (!attendeeChanges.ContainsKey(recipient.UserId) ||
                !updatedAttendees.Contains(attendeeChanges[recipient.UserId], OnlineMeetingComparer.ParticipantUpnAzureIdComparer))
            {
              return Result.Ok<ItemBookingActionResult>(null, "Invalid Azure user");
            }
          }
        }
      }


      try
      {
        using (var transactionScope = new TransactionScope())
        {
          // Because of the &= below, the status registration runs even when the request
          // registration fails. The combined flag still blocks the commit.
          registrationResult = Registrar.RegisterUserItemRequest(TrainingItemBookingContext, BookingState.S03_BOOKED, userId);

          registrationResult &= Registrar.RegisterUserItemBookingStatus(TrainingItemBookingContext, BookingState.S03_BOOKED, userId);

          if (registrationResult)
          {
            // A Guid.Empty from the action registrar counts as failure.
            registrationResult = _trainingActionRegistrar.RegisterAction(
              TrainingItemBookingContext.UserId,
              TrainingItemBookingContext.ExecutingUserId,
              TrainingActionType,
              TrainingItemBookingContext.ItemId,
              false,
              TrainingItemBookingContext.Reason,
              TrainingItemBookingContext.Expectations,
              organisationUnitId: TrainingItemBookingContext.OrganisationUnitId)
                                   != Guid.Empty;
          }

          if (registrationResult)
          {
            if (recipient != null)
            {
              // Mails are sent before Complete, so an exception while sending is caught below and
              // the transaction is disposed without committing.
              SendNotifications(adminMailSender, recipientMailSender, sendingMandator, recipient);
            }

            transactionScope.Complete();
          }
        }
      }
      catch (Exception e)
      {
        // Any exception inside the scope is treated the same as a failed registration, which leads
        // to the Teams rollback and the error result.
        log.Error(message: "Unhandled exception during training booking approval registration", e);
        registrationResult = false;
      }

      if (registrationResult == false)
      {
        if (attendeeChanges.Any())
          try
          {
            // Only the participants that this call added and that the meeting now holds are
            // removed, matched by UPN and Azure id.
            var attendeesToRemove = attendeeChanges.Values.Intersect(updatedAttendees, OnlineMeetingComparer.ParticipantUpnAzureIdComparer).ToList();

            // The removal task is started but not awaited. The catch below therefore only sees
            // errors raised while building the list or starting the task.
            if (attendeesToRemove.Any())
              _ = Task.Run(async () => { return await OnlineMeetingManager.RemoveMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams, TrainingItemBookingContext.TrainingData.ExternalLink, attendeesToRemove); });
          }
          catch (Exception e)
          {
            log.Error(message: "MS Teams meeting update failed while trying to re-book user(s)", e);
          }

        return errorResult;
      }

      return Result.Ok(new ItemBookingActionResult());
    }

    private void SendNotifications(IMailSender adminConfirmationSender, IMailSender confirmationMailSender, Mandator sendingMandator, MailRecipient recipient)
    {
      // Both the admin-template mail and the learner-template mail are addressed to the same
      // recipient.
      adminConfirmationSender.SendEmail(recipient, null, recipient.UserId);

      confirmationMailSender.SendEmail(recipient, null, recipient.UserId);

      if (TrainingActionType == BOTrainingAction.ActionType.BOOK)
      {
        // A Vitero session link is built only for virtual trainings; otherwise the calendar item
        // gets null.
        var viteroLink = TrainingItemBookingContext.TrainingData.IsVirtual
          ? ViteroHelper.GetVirtualSessionLink(sendingMandator, AppUser.Get(recipient.Logon), recipient.UserId, TrainingItemBookingContext.ItemId, false)
          : null;
        // StartDate.Value requires a start date on the training; a null start date throws here,
        // inside the transaction. The Teams-or-hybrid flag is passed so the calendar item can
        // carry the online meeting link.
        var icsAdhoc = AppointmentMailsICS.BuildICSItemFromTraining(
          TrainingItemBookingContext.ItemId,
          TrainingItemBookingContext.TrainingData.StartDate.Value,
          TrainingItemBookingContext.TrainingData.EndDate,
          TrainingItemBookingContext.TrainingData.Title,
          TrainingItemBookingContext.TrainingData.TitleForLearners,
          TrainingItemBookingContext.TrainingData.Location,
          TrainingItemBookingContext.TrainingData.Description,
          TrainingItemBookingContext.TrainingData.ExternalLink,
          TrainingItemBookingContext.TrainingData.IsMsTeams || TrainingItemBookingContext.TrainingData.IsHybrid,
          AppointmentMailsICS.Method.PUBLISH,
          recipient.Email,
          TrainingItemBookingContext.TrainingData.GetOrganizerICSMail(sendingMandator).Address,
          viteroLink,
          sendingMandator.TrainingNotificationsEmailICSReminderHoursBeforeStart,
          false);

        var icsAdhocSender = _trainingActionMailManager.GetMailSender(
          "Process.Inhalt.Trainings.UserList.BOOK.ICS.PUBLISH",
          TrainingItemBookingContext);

        // The content type names the same PUBLISH method used to build the ICS item, so the
        // attachment is sent as a calendar publish.
        icsAdhocSender.SendEmail( recipient, null, recipient.UserId, $"text/calendar; method={AppointmentMailsICS.Method.PUBLISH}", icsAdhoc);
      }
    }
    #endregion

  }
}
