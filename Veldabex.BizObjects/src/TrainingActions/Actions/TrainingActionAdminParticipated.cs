/*
 * Records for an admin that the selected users participated in a training, registering a
 * PARTICIPATED action per user and mailing both the admin and the user. Users are handled one by
 * one without a shared transaction, so registrations that succeed stay recorded even when another
 * fails, and the failure is reported once at the end.
 */
using System;
using System.Linq;
using log4net;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
	[Serializable]
	public class TrainingActionAdminParticipated : TrainingActionBase
	{
		/// <summary>
		/// Builds the admin and user mail senders; it is asked only when notifications are not
		/// skipped.
		/// </summary>
		private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

		public TrainingActionAdminParticipated(TrainingActionContext trainingActionContext) : base(trainingActionContext)
		{
			TrainingActionExecutingUser = new ActionExecutingUser();
			_trainingActionMailManager = new TrainingMailFactory();
		}

		public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.PARTICIPATED;

		/// <summary>
		/// Provides a validation for whether the given admin action should be available in the current context
		/// </summary>
		public override bool CanExecute => this.TrainingActionContext.TrainingData.IsMicroTraining || !this.TrainingActionContext.SelectedUsers.Any(u => u.BookingStatus != BOTraining.BookingStatus.S83_CLOSED);


		/// <summary>
		/// CanExecute allows the action for any micro training and otherwise only when every
		/// selected user is S83_CLOSED; an empty selection passes.
		/// </summary>
		public override Result<ItemBookingActionResult> Execute()
		{
			if (!CanExecute)
			{
				return Result.Fail<ItemBookingActionResult>("Action is not available currently.");
			}

			if (this.TrainingActionContext.ItemId == Guid.Empty)
			{
				return Result.Fail<ItemBookingActionResult>("Training ID in context is empty.");
			}

			IMailSender adminMessageSender = null;
			IMailSender userMessageSender = null;
			if (!this.TrainingActionContext.SkipNotification)
			{
				adminMessageSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.PARTICIPATED.Admin", this.TrainingActionContext);
				// Micro trainings use their own template key for the user mail.
				userMessageSender = _trainingActionMailManager.GetMailSender(this.TrainingActionContext.TrainingData.IsMicroTraining ? 
					                                                             "AdminTool.Inhalt.Trainings.UserList.PARTICIPATED.MicroTraining" : "AdminTool.Inhalt.Trainings.UserList.PARTICIPATED", 
					                                                             this.TrainingActionContext);
			}

			Mandator sendingMandator = TrainingActionExecutingUser.ActionMandator(this.TrainingActionContext.MandatorId);

			var allRegistered = true;
			foreach (var user in this.TrainingActionContext.SelectedUsers)
			{
				// The result of BOCreditPoints.CanUserScoreItem is stored on the recipient before
				// its mails are sent, while the registration itself receives the context's
				// EducationTime.
				user.EducationTime = BOCreditPoints.CanUserScoreItem(this.TrainingActionContext.ItemId, user.UserId);
				// A failed registration (empty id) sends no mails for that user; the other users
				// are still recorded and the failure is reported at the end.
				var registeredActionId = Registrar.RegisterAction(user.UserId,
				                         this.TrainingActionContext.ExecutingUserId,
				                         BOTrainingAction.ActionType.PARTICIPATED,
				                         this.TrainingActionContext.ItemId, 
				                         this.TrainingActionContext.NoCreditpoints,
				                         this.TrainingActionContext.Reason, 
				                         this.TrainingActionContext.Expectations,
				                         null,
				                         null,
				                         null,
				                         this.TrainingActionContext.EducationTime);

				if (registeredActionId == Guid.Empty)
				{
					allRegistered = false;
					continue;
				}

				if (!this.TrainingActionContext.SkipNotification)
				{
					adminMessageSender.SendEmail(user, null, user.UserId);
					userMessageSender.SendEmail(user, null, user.UserId);
				}
			}

			// Example: if two of three users register, the result is still Fail, though those two
			// stay recorded and were mailed.
			if (!allRegistered)
			{
				return Result.Fail<ItemBookingActionResult>("Participation could not be registered.");
			}
			return Result.Ok<ItemBookingActionResult>(new ItemBookingActionResult());
		}
	}
}
