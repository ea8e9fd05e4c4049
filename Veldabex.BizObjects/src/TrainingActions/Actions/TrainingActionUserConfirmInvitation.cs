/*
 * Lets an invited learner confirm their own invitation to a training. The action is available only
 * when the executing user is the single invited user among the selected users. Execute finds the
 * invitation for that user and training, reads the training row through it, and loads the
 * training's creator. It then builds a localized description in the creator's language and raises
 * a follow-up INVITE_ACK action on the creator's behalf, so the creator is notified. The
 * description is returned to the caller.
 */
namespace Veldabex.BizObjects.TrainingActions.Actions
{
   #region

  using System;
  using System.Linq;
  using Veldabex.BizObjects.ItemBooking;
  using Veldabex.Core;
  using static Veldabex.BizObjects.BOTrainingAction;

  #endregion

  /// <summary>
  ///  The actions the user can take
  /// </summary>
  [Serializable]
  public class TrainingActionUserConfirmInvitation : TrainingActionBase
  {
    public override ActionType ActionType => ActionType.USER_CONFIRM_INVITATION;

    /// <summary>
    /// This requires exactly one selected user who is invited and who is also the executing user.
    /// Take(2) stops the scan once a second match is found, and that second match alone makes the
    /// count differ from 1.
    /// </summary>
    public override bool CanExecute => TrainingActionContext.SelectedUsers.Where(
                                                                u => u.BookingStatus == BOTraining.BookingStatus.S50_INVITED &&
                                                                     u.UserId == TrainingActionExecutingUser.UserId(
                                                                       TrainingActionContext.ExecutingUserLogon)).Take(2).Count() == 1;

    /// <summary>
    /// The executing-user lookup is set here because CanExecute and Execute both resolve the
    /// caller's user id through it.
    /// </summary>
    public TrainingActionUserConfirmInvitation(TrainingActionContext trainingActionContext) : base(trainingActionContext) =>
      TrainingActionExecutingUser = new ActionExecutingUser();

    public override Result<ItemBookingActionResult> Execute()
    {
      if (CanExecute == false)
        return Result.Fail<ItemBookingActionResult>("Action is not available currently.");

      if (TrainingActionContext.ItemId == Guid.Empty)
        return Result.Fail<ItemBookingActionResult>("Training ID in context is empty.");

      // Executing user is the booked user
      var invitationId = GetInvitationIdentifier(TrainingActionContext.ItemId,
                                                 TrainingActionExecutingUser.UserId(TrainingActionContext.ExecutingUserLogon));
      // The returned row supplies the creator's mandator and login, as well as the title and the
      // start and end dates used in the description.
      var trainingDataReader = BOTraining.GetTrainingDataFromAction(invitationId.Value);

      // Get the user who created the training
      var creator = AppUser.Get($"{trainingDataReader["mandatorName"]}\\{trainingDataReader["login"]}", true);

      string description;

      // Register an action linked to this starting one for it to react to
      if (invitationId != null)
      {
        // The resource string is read in the creator's language. Its placeholders 0 to 4 receive
        // the creator's surname, last name, training title, start date and end date, in that
        // order.
        description = creator.ResourceString("LearnerDesktop.Trainings.AcknowledgeTrainingInvitation.ConfirmInvitation");
        description = string.Format(description,
                                    creator.Surname,
                                    creator.Lastname,
                                    trainingDataReader["title"],
                                    trainingDataReader["startDate"],
                                    trainingDataReader["endDate"]);

        // Raises an INVITE_ACK action on behalf of the creator so the training creator is notified
        // of the confirmation.
        var followupTrainingAction = new BOTrainingAction(creator.Mandator,
                                                          creator,
                                                          ActionType.INVITE_ACK,
                                                          creator.UserId,
                                                          new BOTrainingAction.Training(trainingDataReader, BOTraining.WorkflowType.Pull),
                                                          sendEmailNotifications:true,
                                                          true,
                                                          false,
                                                          false);
        // The follow-up action runs synchronously, so its mails and records are handled before the
        // confirmation result is returned.
        followupTrainingAction.ExecuteAction();
      }
      else
      {
        // This branch uses the InvitationConfirmed text with the same five arguments, and it
        // raises no follow-up action.
        description = creator.ResourceString("LearnerDesktop.Trainings.AcknowledgeTrainingInvitation.InvitationConfirmed");
        description = string.Format(description,
                                    creator.Surname,
                                    creator.Lastname,
                                    trainingDataReader["title"],
                                    trainingDataReader["startDate"],
                                    trainingDataReader["endDate"]);
      }

      // Completing 
      var confirmResult = new ItemBookingActionResult { Description = description };
      // The formatted description travels in the result so the caller can show it.
      return Result.Ok(confirmResult);
    }
  }
}
