/*
 * Resets the cancelled status of the selected users of a training by registering a RESET action
 * for each of them inside one transaction. The reset is all or nothing: the transaction is
 * completed only when every registration returns a non-empty id. No mails are sent.
 */
using System;
using System.Linq;
using System.Transactions;
using log4net;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.MsTeams;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
	[Serializable]
	public class TrainingActionAdminResetCancelStatus : TrainingActionBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAdminResetCancelStatus));

		public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.RESET;

		/// <summary>
		/// Relies on the base constructor alone; this action builds no mail factory or executing
		/// user.
		/// </summary>
		public TrainingActionAdminResetCancelStatus(TrainingActionContext trainingActionContext) : base(trainingActionContext) { }

		/// <summary>
		/// Provides a validation for whether the given admin action should be available in the current context
		/// </summary>
		public override bool CanExecute 
			=> !this.TrainingActionContext.TrainingData.IsClosed
			   && this.TrainingActionContext.SelectedUsers.Where(u => u.BookingStatus == BOTraining.BookingStatus.S60_CANCELLED).Count() == this.TrainingActionContext.SelectedUsers.Count;

		/// <summary>
		/// CanExecute requires the training not to be closed and every selected user to be
		/// S60_CANCELLED; an empty selection passes.
		/// </summary>
		public override Result<ItemBookingActionResult> Execute()
		{
			if (!CanExecute)
			{
				return Result.Fail<ItemBookingActionResult>("Action is not currently available.");
			}

			if (this.TrainingActionContext.ItemId == Guid.Empty)
			{
				return Result.Fail<ItemBookingActionResult>("Training ID in context was empty.");
			}

			bool allRegistrationsSucceeded = true;
			using (TransactionScope scope = new TransactionScope())
			{
				foreach (var user in this.TrainingActionContext.SelectedUsers)
				{
					// On bools, &= evaluates the right side every time, so each user is still
					// registered after a failure. Example: with three users and the second
					// failing, the flag ends false, all three are attempted, and the scope is not
					// completed, so none of them stays.
					allRegistrationsSucceeded &= Registrar.RegisterAction(user.UserId, 
					                                                      this.TrainingActionContext.ExecutingUserId, 
					                                                      BOTrainingAction.ActionType.RESET, 
					                                                      this.TrainingActionContext.ItemId, 
					                                                      false, 
					                                                      this.TrainingActionContext.Reason, 
					                                                      this.TrainingActionContext.Expectations) != Guid.Empty;
				}

				if (allRegistrationsSucceeded)
				{
					scope.Complete();
				}
			}

			if (!allRegistrationsSucceeded)
			{
				return Result.Fail<ItemBookingActionResult>("Failed to execute admin training reset cancel status action.");
			}

			return Result.Ok<ItemBookingActionResult>(new ItemBookingActionResult());
		}
	}
}
