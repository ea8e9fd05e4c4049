/*
 * Cancels the bookings of the selected users of a training on an admin's behalf. Execute first
 * checks CanExecute and the context. For MS Teams or hybrid trainings it then removes the users
 * from the online meeting up front and uses that outcome to decide who is cancelled locally. Each
 * remaining user is registered as cancelled, logged, unassigned and notified inside a transaction
 * of its own, and virtual trainings are also cancelled through CancelUserInVitero. Afterwards the
 * waiting list may be advanced, users removed online whose local cancellation failed are added
 * back to the meeting, and the result is built from the collected warnings and skipped users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using log4net;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.MsTeams;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
	[Serializable]
	public class TrainingActionAdminCancelBooking : TrainingActionBase
	{
		/// <summary>
		/// Supplies the three mail senders Execute needs; it is asked for them only when
		/// notifications are not skipped.
		/// </summary>
		private readonly IMailSenderFactory<ITrainingActionContext> _trainingActionMailManager;

		private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionAdminCancelBooking));

		public override BOTrainingAction.ActionType ActionType => BOTrainingAction.ActionType.CANCEL;

		/// <summary>
		/// Uses the default ActionExecutingUser and TrainingMailFactory; the other constructor lets
		/// callers supply these along with the registrars passed to the base.
		/// </summary>
		public TrainingActionAdminCancelBooking(TrainingActionContext trainingActionContext) : base(trainingActionContext)
		{
			TrainingActionExecutingUser = new ActionExecutingUser();
			_trainingActionMailManager = new TrainingMailFactory();
		}

		public TrainingActionAdminCancelBooking(TrainingActionContext trainingActionContext, IActionExecutingUser trainingActionExecutingUser, ITrainingActionRegistrar trainingActionRegistrar, IItemBookingActionRegistrar bookingRegistrar, IMailSenderFactory<ITrainingActionContext> trainingActionMailManager) : base(trainingActionContext, trainingActionRegistrar, bookingRegistrar)
		{
			TrainingActionExecutingUser = trainingActionExecutingUser;
			_trainingActionMailManager = trainingActionMailManager;
		}

		/// <summary>
		/// Provides a validation for whether the given admin action should be available in the current context
		/// </summary>
		public override bool CanExecute => this.TrainingActionContext.TrainingData != null
		                                   && !this.TrainingActionContext.TrainingData.IsCancelled
		                                   && (this.TrainingActionContext.SelectedUsers.Count(u => u.BookingStatus == BOTraining.BookingStatus.S27_IS_WAITING
		                                                                                           || u.BookingStatus == BOTraining.BookingStatus.S30_BOOKED
		                                                                                           || u.BookingStatus == BOTraining.BookingStatus.S50_INVITED
		                                                                                           || u.BookingStatus == BOTraining.BookingStatus.S55_INVITATION_ACKNOWLEDGED
		                                                                                           || u.BookingStatus == BOTraining.BookingStatus.S82_WAS_PRESENT) == this.TrainingActionContext.SelectedUsers.Count);

		/// <summary>
		/// CanExecute is true only when training data exists, the training is not cancelled and
		/// every selected user is waiting, booked, invited, acknowledged or was present; an empty
		/// selection passes, since 0 equals 0.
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

			// The organizer is needed later to look up the sender address of the calendar
			// cancellation, so a missing one stops the action before anything is changed.
			Guid? trainingOrganizerId = this.TrainingActionContext.TrainingData.OrganizerId;
			if (!trainingOrganizerId.HasValue)
			{
				return Result.Fail<ItemBookingActionResult>("Training Organiser ID in context was null.");
			}

			// These stay null when notifications are skipped; every use below sits behind the same
			// SkipNotification check.
			IMailSender adminMessageSender = null;
			IMailSender userMessageSender = null;
			IMailSender userICSMessageSender = null;
			if (!this.TrainingActionContext.SkipNotification)
			{
				adminMessageSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.CANCEL.Admin", this.TrainingActionContext);
				userMessageSender = _trainingActionMailManager.GetMailSender("AdminTool.Inhalt.Trainings.UserList.CANCEL", this.TrainingActionContext);
				userICSMessageSender = _trainingActionMailManager.GetMailSender("Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL", this.TrainingActionContext);
			}

			// Its name prefixes each user's logon, and its settings feed the Teams calls and the
			// ICS sender address.
			Mandator sendingMandator = TrainingActionExecutingUser.ActionMandator(this.TrainingActionContext.MandatorId);

			// These stay empty for trainings that are neither MS Teams nor hybrid, so the skip
			// test in the loop and the re-add step below never match a user.
			Dictionary<int, Microsoft.Graph.MeetingParticipantInfo> removedUsersSuccess = new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>();
			List<Microsoft.Graph.MeetingParticipantInfo> updatedAttendees = new List<Microsoft.Graph.MeetingParticipantInfo>();
			HashSet<int> cancelledUsers = new HashSet<int>();
			if (this.TrainingActionContext.TrainingData.IsMsTeams || this.TrainingActionContext.TrainingData.IsHybrid )
			{
				MsTeamsTrainingValidator msTeamsTrainingValidator = new MsTeamsTrainingValidator();
				// Removes every selected user from the online meeting first. The value maps user
				// ids to the participants that were removed, and updatedAttendees receives the
				// meeting's attendees afterwards. A failed call aborts before any local change.
				Result<Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>> removingUsersFromOnline = msTeamsTrainingValidator.TryRemovingAttendees(sendingMandator.VeldabexSettings.Features.MSTeams
					, this.TrainingActionContext.TrainingData.ExternalLink,
					this.TrainingActionContext.SelectedUsers.Select(u => u.UserId), out updatedAttendees);
				if (!removingUsersFromOnline.Success)
				{
					log.Error(removingUsersFromOnline.Error ?? "Unknown error when trying to remove recipients from online meeting.");
					return Result.Fail<ItemBookingActionResult>(ExecutingUserResourceLookup("AdminTool.Inhalt.Trainings.UserList.Message.MsTeamsUpdateError"));
				}
				removedUsersSuccess = removingUsersFromOnline.Value ?? new Dictionary<int, Microsoft.Graph.MeetingParticipantInfo>();
				// A user counts as cancelled online only if its removed participant no longer
				// appears among the updated attendees, compared with
				// OnlineMeetingComparer.ParticipantUpnAzureIdComparer. Example: users 7 and 9 are
				// removed and 9 is still listed afterwards, which gives cancelledUsers {7}, so 9
				// is skipped in the loop.
				cancelledUsers = new HashSet<int>(removedUsersSuccess.Where(pair => !updatedAttendees.Contains(pair.Value, OnlineMeetingComparer.ParticipantUpnAzureIdComparer))
					.Select(pair => pair.Key));
			}

			// Starts with every selected user; a user is removed from it only after all of that
			// user's steps succeed, so whatever remains is reported as not cancelled.
			List<MailRecipient> skippedRecipients = new List<MailRecipient>(TrainingActionContext.SelectedUsers);
			// Collects the errors of CancelUserInVitero; when it is non-empty it decides the
			// outcome ahead of the skipped-user report.
			string bookingLogExecuteCancel = string.Empty;

			string sendingMandatorName = sendingMandator.Name;
			foreach (var user in this.TrainingActionContext.SelectedUsers)
			{
				// Qualifies the logon with the mandator name, as Name\Logon, before the lookup;
				// the lookup may give null, which the logging step below allows for.
				string fullLogon = $"{sendingMandatorName}\\{user.Logon}";
				AppUser appUserPerson = TrainingActionExecutingUser.ExecutingUser(fullLogon);

				if (this.TrainingActionContext.TrainingData.IsVirtual)
				{
					// A failure here is only recorded as text; the user is still cancelled locally
					// below.
					Result<ItemBookingActionResult> cancelUserInVivero = CancelUserInVitero(appUserPerson, sendingMandator);
					if (cancelUserInVivero.Failure)
					{
						bookingLogExecuteCancel += cancelUserInVivero.Error;
					}
				}
				// if it is an MS Teams or hybrid training, and the user was not cancelled because of TeamsAPI update success, then skip the user
				else if ((this.TrainingActionContext.TrainingData.IsMsTeams || this.TrainingActionContext.TrainingData.IsHybrid ) && 
					removedUsersSuccess.ContainsKey(user.UserId) && !cancelledUsers.Contains(user.UserId))
				{
					continue;
				}

				try
				{
					// Registration, log entry and unassignment for one user share this
					// transaction. Every continue below leaves it without Complete, so any work
					// enlisted in it for that user is rolled back and the user stays in
					// skippedRecipients.
					using (TransactionScope scope = new TransactionScope())
					{
						if (Registrar.RegisterAction(user.UserId,
							    this.TrainingActionContext.ExecutingUserId,
							    BOTrainingAction.ActionType.CANCEL,
							    this.TrainingActionContext.ItemId, false,
							    this.TrainingActionContext.Reason, this.TrainingActionContext.Expectations, null) == Guid.Empty)
						{
							log.ErrorFormat("Could not register training action for {0} and user {1}", this.TrainingActionContext.TrainingData.Title, user.UserId);
							continue;
						}

						Guid guidLog = Guid.Empty;
						if (appUserPerson != null)
						{
							guidLog = appUserPerson.LogAction(EnumAction.UpdateChangeStatusCancelAdmin,
								$"Booking request for item '{this.TrainingActionContext.ItemId}' by the user {user.UserId} is canceled ", 0,
								this.TrainingActionContext.ItemId, null, user.UserId);
						}
						// A log entry is required only when the user was found; with no AppUser
						// the step is passed over and the cancellation goes on.
						if (appUserPerson != null && guidLog == Guid.Empty)
						{
							log.ErrorFormat("Could not log training cancellation action for {0} and user {1}", this.TrainingActionContext.TrainingData.Title, appUserPerson.UserId);
							continue;
						}

						if (!BookingRegistrar.UnregisterDirectAssignment(user.UserId, this.TrainingActionContext.ItemId))
						{
							log.ErrorFormat("Could not unregister direct assignment for training {0} and user {1}", this.TrainingActionContext.TrainingData.Title, user.UserId);
							continue;
						}

						if (!this.TrainingActionContext.SkipNotification)
						{
							adminMessageSender.SendEmail(user, null, user.UserId);
							userMessageSender.SendEmail(user, null, user.UserId);
							// A training without a start date is cancelled in the calendar by its
							// id, dated now, as a training row without one is.
							string ics = AppointmentMailsICS.BuildICSItemFromTraining(ItemId: this.TrainingActionContext.ItemId,
								Start: this.TrainingActionContext.TrainingData.StartDate ?? DateTime.Now,
								End: this.TrainingActionContext.TrainingData.EndDate,
								Title: this.TrainingActionContext.TrainingData.Title,
								TitleForLearners: this.TrainingActionContext.TrainingData.TitleForLearners,
								Location: this.TrainingActionContext.TrainingData.Location,
								Description: this.TrainingActionContext.TrainingData.Description,
								ExternalLink: this.TrainingActionContext.TrainingData.ExternalLink,
								isOnlineTraining: this.TrainingActionContext.TrainingData.IsMsTeams || this.TrainingActionContext.TrainingData.IsHybrid,
								method: AppointmentMailsICS.Method.CANCEL,
								receiverEmailAddress: user.Email,
								orgSignatureAndSenderMail: BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(sendingMandator.Id,
									this.TrainingActionContext.TrainingData.OrganizerId, sendingMandator.MailDefaultOrganizerAddressICS,
									sendingMandator.MailDefaultOrganizerICSFriendlyName).OUMailAddress.Address);
							// The calendar cancellation is attached as a text/calendar part whose
							// method, CANCEL, matches the one written into the ICS body.
							userICSMessageSender.SendEmail(user, null, user.UserId, $"text/calendar; method={AppointmentMailsICS.Method.CANCEL}", ics);
						}

						// Reached only when every step for the user succeeded; Complete then
						// commits them.
						skippedRecipients.Remove(user);

						scope.Complete();
					}
				}
				catch (Exception ex)
				{
					// Any exception ends the scope uncompleted, leaves the user among the skipped
					// and lets the loop go on with the next user.
					log.Error("Unhandled registrar exception occurred when admin attempted training cancellation", ex);
				}
			}

			// Runs whenever the training advances its waiting list automatically, regardless of
			// how many users were actually cancelled; failures are only logged.
			if (this.TrainingActionContext.TrainingData.IsWaitingListAutomaticallyAdvanced)
			{
				try
				{
					WaitingListAdvancementBooking.ExecuteForNewSeats(ItemId: this.TrainingActionContext.ItemId,
						initiatedBy: "user booking cancel by admin",
						MandatorId: this.TrainingActionContext.MandatorId, ExecutingUserId: null);
				}
				catch (Exception e)
				{
					log.Error($"Exception occurred when trying to trigger waiting list advancement for training '{this.TrainingActionContext.ItemId}'", e);
				}
			}

			// Warnings take precedence: when CancelUserInVitero reported errors, they are returned
			// as an Ok result and skipped users are not reported.
			if (!String.IsNullOrEmpty(bookingLogExecuteCancel))
			{
				return Result.Ok<ItemBookingActionResult>(new ItemBookingActionResult
				{
					Title = this.ExecutingUserResourceLookup("AdminPage.WarningBoxCaption"),
					Description = bookingLogExecuteCancel
				});
			}

			if (skippedRecipients.Any())
			{
				string skippedRecipientFullNames = string.Join("<br>", skippedRecipients.Select(r => r.GetFullName()));

				if (this.TrainingActionContext.TrainingData.IsMsTeams || this.TrainingActionContext.TrainingData.IsHybrid )
				{
					// Users removed online whose local cancellation then failed, so that they can
					// be added back to the meeting. The query is lazy and is enumerated when the
					// background task runs.
					IEnumerable<Microsoft.Graph.MeetingParticipantInfo> unregisteredUsers = removedUsersSuccess
						.Where(pair => cancelledUsers.Contains(pair.Key) && skippedRecipients.Exists(r => r.UserId == pair.Key))
						.Select(pair => pair.Value);

					try
					{
						// The re-add is started on a background task, and Execute does not wait
						// for its result.
						Task.Run(async () =>
						{
							return await OnlineMeetingManager.AddMeetingParticipants(sendingMandator.VeldabexSettings.Features.MSTeams
								, this.TrainingActionContext.TrainingData.ExternalLink, unregisteredUsers);
						});
					}
					catch (Exception argumentException)
					{
						log.Error("MS Teams meeting update failed while trying to re-book user(s)", argumentException);
					}
				}

				ItemBookingActionResult skippedResult = new ItemBookingActionResult
				{
					Description = ExecutingUserFormattedResourceLookup("AdminTool.Inhalt.Trainings.UserList.Message.ParticipantsCouldNotBeCancelled", new object[] { skippedRecipientFullNames })
				};

				// Example: with three users selected and all three skipped the result is Fail;
				// with one of three skipped it is Ok, with that name in the description.
				if (skippedRecipients.Count == this.TrainingActionContext.SelectedUsers.Count)
				{
					return Result.Fail<ItemBookingActionResult>(skippedResult);
				}

				return Result.Ok(skippedResult,
				"The following participants were skipped while booking: " + skippedRecipientFullNames);
			}

			return Result.Ok<ItemBookingActionResult>(new ItemBookingActionResult());
		}
	}
}
