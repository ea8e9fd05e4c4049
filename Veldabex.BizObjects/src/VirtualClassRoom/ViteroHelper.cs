using System;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.Core;

namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// The steps of a training booking in the virtual classroom: the learner's account there, the
    /// learner's registration in the training's group and the learner's session link.
    /// </summary>
    public static class ViteroHelper
    {
        public enum BannerType
        {
            INFO,
            ERROR
        }

        /// <summary>The prefix of the virtual classroom's log lines.</summary>
        public static string GetViteroBanner(BannerType bannerType)
        {
            return $"[Vitero {bannerType}] ";
        }

        /// <summary>
        /// Creates the user's account in the virtual classroom; the value is the new account's id,
        /// the error the resource key of the message to show.
        /// </summary>
        public static Result<string> AddUserToVirtualClassRoom(IVirtualClassRoomAPI api, UserModel user)
        {
            if (api == null)
            {
                return Result.Fail<string>("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking");
            }
            var viteroUser = new ViteroUser(string.Empty, user.Logon, user.FirstName, user.LastName, user.BusinessContact?.EMail)
            {
                UserRoleType = VirtualClassRoomUserRoleType.user
            };
            string viteroUserId = api.AddUser(viteroUser, BOMandator.MandantName(user.Mandator_Id));
            if (string.IsNullOrEmpty(viteroUserId))
            {
                return Result.Fail<string>("LearnerDesktop.Trainings.VirtualTraining.ErrorNoBooking");
            }
            return Result.Ok(viteroUserId);
        }

        /// <summary>
        /// Registers the classroom account in the training's group and gives the session code of its
        /// booking (activity); empty when the registration failed.
        /// </summary>
        public static string RegisterInVirtualClassRoom(UserModel user, IVirtualClassRoomAPI api, string viteroUserId, string groupId, string activityId, bool isTrainer)
        {
            if (!api.RegisterUser(activityId, viteroUserId, groupId, isTrainer, false, false))
            {
                return string.Empty;
            }
            return SessionCodeOf(api.GetJoinURL(activityId, viteroUserId));
        }

        /// <summary>
        /// The link by which a booked user joins a virtual training (as an HTML link when asHtml);
        /// empty when the user has no session code for it.
        /// </summary>
        public static string GetVirtualSessionLink(Mandator mandator, AppUser appUser, int userId, Guid trainingId, bool asHtml)
        {
            string sessionCode = BOTraining.GetTrainingEventUserSessionCode(userId, trainingId);
            IVirtualClassRoomAPI api = VirtualClassRoomAPIFactory.CreateAPI(mandator, appUser);
            if (string.IsNullOrEmpty(sessionCode) || api == null)
            {
                return string.Empty;
            }
            string link = api.BuildJoinURL(sessionCode);
            if (!string.IsNullOrEmpty(link) && asHtml)
            {
                link = $"<a href='{link}'>{appUser.ResourceString("MailTemplate.AdminTool.Label.virtualSessionLink")}</a>";
            }
            return link;
        }

        private static string SessionCodeOf(string joinUrl)
        {
            const string key = "sessionCode=";
            int start = string.IsNullOrEmpty(joinUrl) ? -1 : joinUrl.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            return start < 0 ? string.Empty : joinUrl.Substring(start + key.Length);
        }
    }
}
