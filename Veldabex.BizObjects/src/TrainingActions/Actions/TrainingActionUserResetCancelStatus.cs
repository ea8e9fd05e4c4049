/*
 * Resets a cancelled training booking by registering a RESET action for each selected user.
 * CanExecute requires exactly one selected user in the cancelled state. Execute writes all
 * registrations in one transaction and commits only if every registration returned a non-empty id.
 */
namespace Veldabex.BizObjects.TrainingActions.Actions
{
  using System;
  using System.Linq;
  using log4net;
  using Veldabex.BizObjects.ItemBooking;
  using Veldabex.Core;

  #region

  using static Veldabex.BizObjects.BOTrainingAction;

  #endregion

  /// <summary>
  ///  The actions the user can take
  /// </summary>
  [Serializable]
  public class TrainingActionUserResetCancelStatus : TrainingActionBase
  {
    #region Public Properties
    public override ActionType ActionType => ActionType.USER_RESET_CANCEL_STATUS;
    #endregion

    #region Constructors
    public TrainingActionUserResetCancelStatus(TrainingActionContext trainingActionContext) : base(trainingActionContext) { }
    #endregion

    #region Public Members
    /// <summary>
    /// Only the count of cancelled users is checked. For example, two selected users with one of
    /// them cancelled passes, and Execute then registers RESET for both.
    /// </summary>
    public override bool CanExecute => TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S60_CANCELLED).Count() == 1;

    public override Result<ItemBookingActionResult> Execute()
    {
      if (CanExecute == false)
        return Result.Fail<ItemBookingActionResult>("Action is not currently available.");

      if (TrainingActionContext.ItemId == Guid.Empty)
        return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");

      var registeredUserItemBookingStatus = true;

      // Registrations for all selected users share this scope, so they commit or roll back
      // together.
      using (var transactionScope = new System.Transactions.TransactionScope())
      {
        foreach (var recipient in TrainingActionContext.SelectedUsers)
        {
          // A failure for any recipient is kept and prevents the commit.
          registeredUserItemBookingStatus &= (Registrar.RegisterAction(
                                             recipient.UserId,
                                             TrainingActionContext.ExecutingUserId,
                                             ActionType.RESET,
                                             TrainingActionContext.ItemId,
                                             false,
                                             TrainingActionContext.Reason,
                                             TrainingActionContext.Expectations)
                                           != Guid.Empty);
        }

        // Without Complete, disposing the scope rolls back every RESET registered in the loop.
        if (registeredUserItemBookingStatus == true)
          transactionScope.Complete();
      }

      // This failure result follows the rollback and gives the user no detail on which recipient
      // failed.
      if (registeredUserItemBookingStatus == false)
        return Result.Fail<ItemBookingActionResult>("Failed to execute user training reset cancel status action.");

      return Result.Ok(new ItemBookingActionResult());
    }
    #endregion

    #region Private Members
    private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionUserResetCancelStatus));
    #endregion
  }
}
