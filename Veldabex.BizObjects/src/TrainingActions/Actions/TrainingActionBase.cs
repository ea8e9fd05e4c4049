/*
 * Books and cancels users in a training's virtual classroom, and serves as the base class for
 * training actions. The abstract members (ActionType, CanExecute, Execute) are supplied by each
 * concrete action. The base holds the action context, the two registrars and the executing-user
 * helper. BookUserInVitero and CancelUserInVitero both do nothing for non-virtual trainings. For
 * virtual trainings, they make sure the user has a classroom ID, creating one if needed. They then
 * register or unregister that ID for the training's activity and turn API errors into localized
 * failure results.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.Core;
using Veldabex.Core.Enums;
using WELRODOR.Utils;
using static Veldabex.BizObjects.BOTrainingAction;

namespace Veldabex.BizObjects.TrainingActions.Actions
{
    [Serializable]
    public abstract class TrainingActionBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TrainingActionBase));
        /// <summary>
        /// The context and both registrars are fixed at construction. The registrars either come
        /// from the caller or are created by the one-argument constructor.
        /// </summary>
        private readonly TrainingActionContext _trainingActionContext;
        private readonly ITrainingActionRegistrar _registrar;
        private readonly IItemBookingActionRegistrar _bookingRegistrar;

        /// <summary>
        /// Cached delegates, filled on first use by the two lookup properties below; null means
        /// they have not been built yet.
        /// </summary>
        private Func<string,string> _executingUserResourceLookup;
        private Func<string,object[],string> _executingUserFormattedResourceLookup;

        public abstract ActionType ActionType { get; }

        public abstract bool CanExecute { get; }

        public abstract Result<ItemBookingActionResult> Execute();

        public TrainingActionContext TrainingActionContext => _trainingActionContext;

        public ITrainingActionRegistrar Registrar => _registrar;

        protected IItemBookingActionRegistrar BookingRegistrar => _bookingRegistrar;

        protected IActionExecutingUser TrainingActionExecutingUser { get; set; }

        /// <summary>
        /// Built once per instance from TrainingActionExecutingUser for the executing user's logon.
        /// TrainingActionExecutingUser must therefore be set before the first read; the derived
        /// constructors set it. Later changes to it or to the logon are not picked up.
        /// </summary>
        protected Func<string, string> ExecutingUserResourceLookup
        {
            get
            {
                if (_executingUserResourceLookup==null)
                {
                    _executingUserResourceLookup = TrainingActionExecutingUser.UserResourceLookup(TrainingActionContext.ExecutingUserLogon);
                }
                return _executingUserResourceLookup;
            }
        }

        /// <summary>
        /// Same lazy caching as ExecutingUserResourceLookup, but for resource strings that take
        /// format arguments.
        /// </summary>
        protected Func<string, object[], string> ExecutingUserFormattedResourceLookup
        {
            get
            {
                if (_executingUserFormattedResourceLookup == null)
                {
                    _executingUserFormattedResourceLookup = TrainingActionExecutingUser.UserResourceLookupFormat(TrainingActionContext.ExecutingUserLogon);
                }
                return _executingUserFormattedResourceLookup;
            }
        }
        /// <summary>
        /// Creates its own TrainingActionRegistrar and ItemBookingActionRegistrar; use the
        /// three-argument constructor to supply other implementations.
        /// </summary>
        protected TrainingActionBase(TrainingActionContext trainingActionContext)
        {
            _trainingActionContext = trainingActionContext;
            _registrar = new TrainingActionRegistrar();
            _bookingRegistrar = new ItemBookingActionRegistrar();
        }

        protected TrainingActionBase(TrainingActionContext trainingActionContext, ITrainingActionRegistrar registrar, IItemBookingActionRegistrar bookingRegistrar)
        {
            _trainingActionContext = trainingActionContext;
            _registrar = registrar;
            _bookingRegistrar = bookingRegistrar;
        }

        /// <summary>
        /// The value used when an action does not override it.
        /// </summary>
        public virtual TrainingActionDenyReason DenyReason => TrainingActionDenyReason.Unknown;

        /// <summary>
        /// Registers the affected user in this training's virtual classroom activity and records
        /// the session code. On failure, messages are resource strings localized for the executing
        /// user when executingUserId is given, otherwise for the affected user.
        /// </summary>
        public Result<ItemBookingActionResult> BookUserInVitero(int affectedUserId, Mandator sendingMandator, Dictionary<int, string> virtualClassroomSessionCodes, int? executingUserId = null)
        {
            // Non-virtual trainings need no classroom booking, so they succeed with an empty
            // result.
            if (!TrainingActionContext.TrainingData.IsVirtual)
            {
                return Result.Ok(new ItemBookingActionResult());
            }

            AppUser tempUser = AppUser.Get(affectedUserId, false);
            AppUser tempYetAnotherUser = null;
            if (executingUserId != null)
            {
                tempYetAnotherUser = AppUser.Get((int)executingUserId, false);
            }

            IVirtualClassRoomAPI tempClientApi = VirtualClassRoomAPIFactory.CreateAPI(sendingMandator, tempUser);

            string viteroUserId = tempUser.VirtualClassroomId;

            UserModel user = new UserModel { UserID = affectedUserId };
            // The model is initialised with the executing user when one was loaded, otherwise with
            // the affected user.
            user.InitPageData(tempYetAnotherUser ?? tempUser);
            // A user without a classroom ID is added to the classroom first, and the ID returned
            // by the helper is used for the registration below.
            if (String.IsNullOrEmpty(viteroUserId))
            {
                Result<string> result = ViteroHelper.AddUserToVirtualClassRoom(tempClientApi, user);
                if (result.Failure)
                {
                    if (tempYetAnotherUser != null)
                    {
                        return Result.Fail<ItemBookingActionResult>(tempYetAnotherUser.ResourceString(result.Error));
                    }

                    return Result.Fail<ItemBookingActionResult>(tempUser.ResourceString(result.Error));
                }

                viteroUserId = result.Value;
            }

            // Missing activity or group IDs become empty strings, so the single check below
            // catches them together with a missing user ID.
            string viteroActivityId = TrainingActionContext.TrainingData.ActivityId !=null ? TrainingActionContext.TrainingData.ActivityId.ToString() : string.Empty;
            string viteroGroupId = TrainingActionContext.TrainingData.GroupId != null ? TrainingActionContext.TrainingData.GroupId.ToString() : string.Empty;

            if (!String.IsNullOrEmpty(viteroActivityId) && !String.IsNullOrEmpty(viteroGroupId) && !String.IsNullOrEmpty(viteroUserId))
            {

                string viteroSessionCode = ViteroHelper.RegisterInVirtualClassRoom(user, tempClientApi, viteroUserId,
                    viteroGroupId,
                    viteroActivityId,
                    false);
            
                // Only a non-empty session code is stored, keyed by the Veldabex user ID;
                // Dictionary.Add throws if that user already has an entry. The code is stored
                // before the error checks below, so it can stay in the dictionary even when this
                // method then fails.
                if (!String.IsNullOrEmpty(viteroSessionCode))
                {
                    virtualClassroomSessionCodes.Add(user.UserID, viteroSessionCode);

                    log.Info($"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO)}Session code '{viteroSessionCode}' for Vitero User ID '{viteroUserId}' with Veldabex ID '{user.UserID}' generated");
                }

                // After registering, the API's last error code decides the outcome. 506 maps to
                // the BookingDoesNotExist message, any other non-zero value maps to
                // ErrorNoBooking, and zero falls through to success.
                if (tempClientApi.LastErrorCode == 506)
                {
                    if (tempYetAnotherUser != null)
                    {
                        return Result.Fail<ItemBookingActionResult>(tempYetAnotherUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.BookingDoesNotExist"));
                    }

                    return Result.Fail<ItemBookingActionResult>(tempUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.BookingDoesNotExist"));
                }

                if (tempClientApi.LastErrorCode != 0)
                {
                    if (tempYetAnotherUser != null)
                    {
                        return Result.Fail<ItemBookingActionResult>(tempYetAnotherUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking"));
                    }

                    return Result.Fail<ItemBookingActionResult>(tempUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking"));
                }

            }
            else
            {
                // The three IDs are logged together as JSON so the empty one can be seen.
                log.Error(
                    $"{ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.ERROR)}Could not execute Vitero booking because at least one of the following properties is null or empty: \r\n" +
                    $"                            {JsonConvert.SerializeObject(new { viteroActivityId, viteroGroupId, viteroUserId })}");

                if (tempYetAnotherUser != null)
                {
                    return Result.Fail<ItemBookingActionResult>(tempYetAnotherUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking"));
                }

                return Result.Fail<ItemBookingActionResult>(tempUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking"));
            }

            return Result.Ok(new ItemBookingActionResult());
        }

        /// <summary>
        /// Removes the user from the training's classroom activity. Unlike booking, every failure
        /// message here is localized for appUser.
        /// </summary>
        public Result<ItemBookingActionResult> CancelUserInVitero(AppUser appUser, Mandator sendingMandator)
        {
            if (!TrainingActionContext.TrainingData.IsVirtual)
            {
                return Result.Ok(new ItemBookingActionResult());
            }

            IVirtualClassRoomAPI tempClientApi = VirtualClassRoomAPIFactory.CreateAPI(sendingMandator, appUser);

            string viteroUserId = appUser.VirtualClassroomId;

            UserModel user = new UserModel { UserID = appUser.UserId };
            user.InitPageData(appUser);

            // As in booking, a user without a classroom ID is added first so that an ID is
            // available.
            if (String.IsNullOrEmpty(viteroUserId))
            {
                Result<string> result = ViteroHelper.AddUserToVirtualClassRoom(tempClientApi, user);
                if (result.Success)
                {
                    viteroUserId = result.Value;
                }
                else
                {
                    return Result.Fail<ItemBookingActionResult>(appUser.ResourceString(result.Error));
                }
            }

            string viteroActivityId = TrainingActionContext.TrainingData.ActivityId != null ? TrainingActionContext.TrainingData.ActivityId.ToString() : String.Empty;

            // With no activity ID or no user ID, nothing is unregistered and the method still
            // succeeds.
            if (!String.IsNullOrEmpty(viteroActivityId) && !String.IsNullOrEmpty(viteroUserId))
            {
                if (tempClientApi.UnregisterUser(viteroActivityId, viteroUserId))
                {
                    log.Info(ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO) + $"Vitero user '{viteroUserId}' successfully removed from activity '{viteroActivityId}' for training event ID '{TrainingActionContext.ItemId}'");
                }
                else
                {
                    // If unregistering fails with error code 53, the user is added to the
                    // classroom again, the new ID is logged and success is returned. Any other
                    // error code gives the ErrorUnregistering message.
                    if (tempClientApi.LastErrorCode == 53)
                    {
                            
                        Result<string> result = ViteroHelper.AddUserToVirtualClassRoom(tempClientApi, user);
                        if (result.Success)
                        {
                            log.Info(ViteroHelper.GetViteroBanner(ViteroHelper.BannerType.INFO) + $"Non existing user '{viteroUserId}' added to Vitero in Cancel Action: New ID = '{result.Value}'. Cancelling Veldabex user ID '{user.UserID}' in training ID '{TrainingActionContext.ItemId}'");
                            viteroUserId = result.Value;
                        }
                        else
                        {
                            return Result.Fail<ItemBookingActionResult>(appUser.ResourceString(result.Error));
                        }
                    }
                    else
                    {
                        return Result.Fail<ItemBookingActionResult>(appUser.ResourceString("LearnerDesktop.Trainings.VirtualTraining.ErrorUnregistering"));
                    }
                }
            }

            return Result.Ok(new ItemBookingActionResult());
        }
    }
}
