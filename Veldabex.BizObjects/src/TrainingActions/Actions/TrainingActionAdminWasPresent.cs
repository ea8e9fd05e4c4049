/*
 * Records for an admin that the selected users were present at a training, registering a
 * WAS_PRESENT action per user with the user's booking organisation unit and the context's hybrid
 * participation. Before that, CanExecute checks the users' statuses and, for trainings that are
 * not micro trainings, looks up each user's booking organisation unit. After the registrations a
 * single admin mail is sent, with a participants-list attachment when one is given, and a failure
 * of any registration is reported at the end.
 */
using System;
using System.Linq;
using log4net;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.Core;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
	[Serializable]
	public class TrainingActionAdminWasPresent : TrainingActionBase
	{
		public TrainingActionAdminWasPresent(TrainingActionContext trainingActionContext) : base(trainingActionContext)
		{
			TrainingActionExecutingUser = new ActionExecutingUser();
			_trainingActionMailManager = new TrainingMailFactory();
		}

		/// <summary>
		/// Assigned in the constructor above; supplies the admin mail sender.
		/// </summary>
		private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

		public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.WAS_PRESENT;


		/// <summary>
		/// Provides a validation for whether the given admin action should be available in the current context
		/// </summary>
		public override bool CanExecute
		{
			get
			{
				bool canExecute = true;

				// Micro trainings pass. Otherwise no selected user may already be at
				// S82_WAS_PRESENT or any later status, going by the enum's numeric order.
				canExecute &= this.TrainingActionContext.TrainingData.IsMicroTraining || 
				              !this.TrainingActionContext.SelectedUsers.Any(u => u.BookingStatus >= BOTraining.BookingStatus.S82_WAS_PRESENT);

				if (canExecute && !this.TrainingActionContext.TrainingData.IsMicroTraining)
				{
					// TrainingId must have a value here, since .Value is read. The lookup runs on
					// each CanExecute access, and Execute makes one too.
					Result<System.Collections.Generic.List<TrainingActionUserStatus>> usersForTrainingForValidation = BOTraining.GetUsersForTrainingForValidation(
						                                                                                                   this.TrainingActionContext.TrainingId.Value,
						                                                                                                   this.TrainingActionContext.SelectedUsers.Select(u => u.UserId).ToList(),
						                                                                                                   TrainingActionExecutingUser.ActionMandator(this.TrainingActionContext.MandatorId).TrainingsMultiMandator);
					
					// Every selected user must come back with a booking organisation unit; a
					// failed lookup, or one user without a unit, makes the action unavailable.
					canExecute &= usersForTrainingForValidation.Success && usersForTrainingForValidation.Value.Where(u => u.BookingOrganisationUnitId.HasValue).Count() == this.TrainingActionContext.SelectedUsers.Count;
				}

				return canExecute;
			}
		}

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
			if (!this.TrainingActionContext.SkipNotification)
			{
				adminMessageSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.WAS_PRESENT.Admin", this.TrainingActionContext);
			}

			Mandator sendingMandator = TrainingActionExecutingUser.ActionMandator(this.TrainingActionContext.MandatorId);

			var allRegistered = true;
			foreach (var user in this.TrainingActionContext.SelectedUsers)
			{
				// Each user's booking organisation unit goes to the registration by name, along
				// with the context's HybridParticipation. The &= still registers every user after
				// a failure, and no transaction ties the registrations together.
				var organisationUnitId = user.BookingOrganisationUnit_id;
				// A failed registration (empty id) is reported at the end.
				allRegistered &= Registrar.RegisterAction(user.UserId,
				                         this.TrainingActionContext.ExecutingUserId,
				                         BOTrainingAction.ActionType.WAS_PRESENT,
				                         this.TrainingActionContext.ItemId,
				                         this.TrainingActionContext.NoCreditpoints,
				                         this.TrainingActionContext.Reason,
				                         this.TrainingActionContext.Expectations,
				                         organisationUnitId: organisationUnitId, hybridParticipation: this.TrainingActionContext.HybridParticipation) != Guid.Empty;
			}

			if (!this.TrainingActionContext.SkipNotification)
			{
				// Stays null unless both a training id and a participants-list file id are set, in
				// which case the mail goes out without an attachment.
				TrainingActionAttachmentGenerator trainingActionAttachmentGenerator = null;
				if (this.TrainingActionContext.TrainingId != null && this.TrainingActionContext.AttachmentFileIDParticipantsList != null)
				{
					trainingActionAttachmentGenerator = new TrainingActionAttachmentGenerator(this.TrainingActionContext.ExecutingUserId, 
					                                                                          this.TrainingActionContext.TrainingId.Value, 
					                                                                          AttachmentFileIDParticipantsList: this.TrainingActionContext.AttachmentFileIDParticipantsList);
				}

				// One admin mail covers the whole action and is sent even when some registrations
				// failed; its recipient carries only the executing user's language.
				AppUser person = AppUser.Get(this.TrainingActionContext.ExecutingUserId, false);
				adminMessageSender.SendEmail(new MailRecipient() { LanguageId = person.LanguageId }, attachmentGenerator: trainingActionAttachmentGenerator);
			}

			if (!allRegistered)
			{
				return Result.Fail<ItemBookingActionResult>("Presence could not be registered.");
			}
			return Result.Ok<ItemBookingActionResult>(new ItemBookingActionResult());
		}
	}
}
