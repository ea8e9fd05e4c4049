using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Graph;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// A learner or trainer of a training event as an online meeting knows them: the e-mail address
    /// as UPN and, where the user is linked to Azure AD, the Azure AD object id.
    /// </summary>
    public class OnlineMeetingAttendee
    {
        /// <summary>The business e-mail (uc) and Azure AD id (er) of the user whose id is {0}.</summary>
        private const string ContactAndAzureIdOfUser = @"
    LEFT JOIN tblUsersContacts uc
        ON  uc.user_id = {0}
        AND uc.contactType_id = 1
    LEFT JOIN tblUserExternalReferences er
        ON  er.user_id = {0}";

        public Guid? TrainerId { get; set; }
        public int? VeldabexId { get; set; }
        public string UserPrincipalName { get; set; }
        public Guid? AzureAdId { get; set; }
        public bool IsTrainer { get; set; }

        /// <summary>Trainers present the meeting; everybody else attends it.</summary>
        public MeetingParticipantInfo GetMeetingParticipantInfo()
        {
            return new MeetingParticipantInfo
            {
                Identity = new IdentitySet { User = new Identity { Id = AzureAdId?.ToString() } },
                Upn = UserPrincipalName,
                Role = IsTrainer ? OnlineMeetingRole.Presenter : OnlineMeetingRole.Attendee
            };
        }

        /// <summary>
        /// The given trainers (tblTrainers ids) as presenters, by trainer id. A trainer's e-mail is
        /// the user's contact e-mail, else the trainer record's own.
        /// </summary>
        public static Dictionary<Guid, MeetingParticipantInfo> ConvertTrainersToParticipants(List<Guid> trainerIds)
        {
            if (trainerIds == null || trainerIds.Count == 0)
            {
                return new Dictionary<Guid, MeetingParticipantInfo>();
            }

            string sql = @"
SELECT
    t.id AS TrainerId,
    t.user_id AS VeldabexId,
    ISNULL(uc.email, t.email) AS UserPrincipalName,
    er.azureAD_id AS AzureAdId,
    CAST(1 AS BIT) AS IsTrainer
FROM
    tblTrainers t" + string.Format(ContactAndAzureIdOfUser, "t.user_id") + @"
WHERE
    t.id IN (SELECT value FROM @trainerIds)";

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return connection.Query<OnlineMeetingAttendee>(sql,
                        new { trainerIds = DbUtil.ConvertToDataTable(trainerIds, "value").AsTableValuedParameter("dbo.typeGuidList") },
                        commandTimeout: Database.CommandTimeout)
                    .ToDictionary(a => a.TrainerId.Value, a => a.GetMeetingParticipantInfo());
            }
        }

        /// <summary>
        /// The given users as attendees, by user id; users with neither e-mail nor Azure AD id are
        /// left out.
        /// </summary>
        public static Dictionary<int, MeetingParticipantInfo> GetUserParticipants(IEnumerable<int> userIds)
        {
            string sql = @"
SELECT
    u.intUserCn AS VeldabexId,
    uc.email AS UserPrincipalName,
    er.azureAD_id AS AzureAdId,
    CAST(0 AS BIT) AS IsTrainer
FROM
    v_Users u" + string.Format(ContactAndAzureIdOfUser, "u.intUserCn") + @"
WHERE
    u.intUserCn IN (SELECT * FROM @userIds)";

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                return connection.Query<OnlineMeetingAttendee>(sql,
                        new { userIds = DbUtil.ConvertToDataTable(userIds.ToList(), "id").AsTableValuedParameter("dbo.typeIntList") },
                        commandTimeout: Database.CommandTimeout)
                    .Where(a => !string.IsNullOrEmpty(a.UserPrincipalName) || a.AzureAdId.HasValue)
                    .GroupBy(a => a.VeldabexId.Value)
                    .ToDictionary(g => g.Key, g => g.First().GetMeetingParticipantInfo());
            }
        }
    }
}
