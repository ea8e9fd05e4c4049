/*
 * Changes how one selected user takes part in a training, online or in person, and keeps the MS
 * Teams meeting in line with that choice. CanExecute requires exactly one selected user who is
 * booked, invited, acknowledged or waiting. When exactly one selected user has a status at or
 * after S30_BOOKED in enum order, an online choice adds the selected users to the Teams meeting
 * and any other choice removes them. All selected users then get a NoAction registration that
 * carries the new participation type, inside one transaction.
 */
namespace Veldabex.BizObjects.TrainingActions.Actions
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using log4net;
  using Veldabex.BizObjects.ItemBooking;
  using Veldabex.BizObjects.MsTeams;
  using Veldabex.Core;

  using static Veldabex.BizObjects.BOTrainingAction;

  /// <summary>
  ///  The actions the user can take
  /// </summary>
  [Serializable]
  public class TrainingActionUserParticipationTypeChange : TrainingActionBase
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionUserParticipationTypeChange));

    /// <summary>
    /// This action type identifies the participation change. The registration itself is recorded as
    /// NoAction with the hybrid participation value.
    /// </summary>
    public override ActionType ActionType => ActionType.USER_PARTICIPATION_TYPE_CHANGE;


    /// <summary>
    /// The executing-user lookup created here supplies the mandator whose MS Teams settings are
    /// used in Execute.
    /// </summary>
    public TrainingActionUserParticipationTypeChange(TrainingActionContext trainingActionContext) : base(trainingActionContext)
      => TrainingActionExecutingUser = new ActionExecutingUser();


    /// <summary>
    ///   Validates that the selected users are in a status to allow status change
    /// </summary>
    public override bool CanExecute => TrainingActionContext.SelectedUsers.Where(
                                                                        u => (u.BookingStatus == BOTraining.BookingStatus.S30_BOOKED)
                                                                             || (u.BookingStatus == BOTraining.BookingStatus.S50_INVITED)
                                                                             || (u.BookingStatus == BOTraining.BookingStatus.S55_INVITATION_ACKNOWLEDGED)
                                                                             || (u.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING)).Count() == 1;

    /// <summary>
    ///   Tries to execute the action
    /// </summary>
    /// <returns> Result object indicating if we can execute the action and an object which can be bound to in the frontend </returns>
    public override Result<ItemBookingActionResult> Execute()
    {
      if (CanExecute == false)
        return Result.Fail<ItemBookingActionResult>("Action is not currently available.");

      if (TrainingActionContext.ItemId == Guid.Empty)
        return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");

      // The action mandator provides the MS Teams feature settings for both adding and removing
      // attendees.
      var actionMandator = TrainingActionExecutingUser.ActionMandator(TrainingActionContext.MandatorId);

      // These start empty so later steps have valid collections when the Teams branch is skipped.
      var attendeeChanges = new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>();
      var updatedAttendees = new List<Microsoft.Graph.MeetingParticipantInfo>();
      var notUpdatedUserId = new HashSet<int>();

      // MSTeams validations and preparations
      var validator = new MsTeamsTrainingValidator();

      // Register an admin action and from that emit an user action and a mail notification for the user
      if (TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus >= BOTraining.BookingStatus.S30_BOOKED).Count() == 1)
      {
        // The Teams meeting is changed only when exactly one selected user has a status at or
        // after S30_BOOKED in enum order; otherwise the meeting is left as it is.
        if (this.TrainingActionContext.HybridParticipation == BOTraining.HybridParticipation.Online)
        {
          // Every selected user is passed as an attendee to add, not only the one counted by
          // CanExecute.
          var addDiff = validator.TryAddingAttendees(
            actionMandator.VeldabexSettings.Features.MSTeams,
            TrainingActionContext.TrainingData.ExternalLink,
            TrainingActionContext.SelectedUsers.Select(u => u.UserId),
            out updatedAttendees);


          if (!addDiff.Success)
          {
            // A failed add returns before any registration takes place. The failure carries the
            // localized Teams update error as its description.
            return Result.Fail<ItemBookingActionResult>(new ItemBookingActionResult { Description = ExecutingUserResourceLookup("AdminTool.Inhalt.Trainings.UserList.Message.MsTeamsUpdateError") });
          }

          // This collects the user ids whose proposed change is confirmed among the updated
          // attendees, compared by UPN and Azure id, with a null diff treated as empty.
          notUpdatedUserId = new HashSet<int>((addDiff.Value ?? new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>())
            .Where(pair => updatedAttendees.Contains(pair.Value, OnlineMeetingComparer.ParticipantUpnAzureIdComparer))
            .Select(pair => pair.Key));
        }
        else
        {
          try
          {
            // For in-person or other non-online participation the users are removed from the
            // meeting instead.
            validator.TryRemovingAttendees(
              actionMandator.VeldabexSettings.Features.MSTeams,
              this.TrainingActionContext.TrainingData.ExternalLink,
              this.TrainingActionContext.SelectedUsers.Select(u => u.UserId),
              out updatedAttendees);
          }
          catch (Exception e)
          {
            // A failed removal is only logged, and the participation change is still registered.
            log.Error("MS Teams meeting update failed while trying to remove Attendees.", e);
          }
        }
      }

      // This starts true so that a selected user list with no entries leads to a commit.
      bool registeredUserItemBookingStatus = true;

      using (var transactionScope = new System.Transactions.TransactionScope())
      {
        // Every selected user gets a registration, and &= keeps calling RegisterAction even after
        // an earlier one fails.
        foreach (var recipient in this.TrainingActionContext.SelectedUsers)
        {
          // The flag stays false once any recipient fails, so every recipient's result decides
          // whether the transaction commits.
          registeredUserItemBookingStatus &= (Registrar.RegisterAction(
                                              recipient.UserId,
                                              TrainingActionContext.ExecutingUserId,
                                              ActionType.NoAction,
                                              TrainingActionContext.ItemId,
                                              false,
                                              TrainingActionContext.Reason,
                                              TrainingActionContext.Expectations,
                                              null,
                                              default,
                                              TrainingActionContext.HybridParticipation)
                                            != Guid.Empty);
        }

        // If any registration returned Guid.Empty, the scope is disposed without Complete and all
        // registrations roll back. Teams changes made earlier stay in place.
        if (registeredUserItemBookingStatus == true)
          transactionScope.Complete();
      }

      // This failure result is returned after the rollback.
      if (registeredUserItemBookingStatus == false)
        return Result.Fail<ItemBookingActionResult>("Failed to execute user training participation type change status action.");

      return Result.Ok(new ItemBookingActionResult());
    }
  }
}
