/*
 * Wraps Microsoft Graph calls and one SQL query to create, read, rename and delete Teams group
 * chats and to bring their membership in line with a proposed list of people. Each static Graph
 * method builds its own client through GetAppClient and, except CreateChat, which first calls
 * Chats directly, goes through the technical user's chats or straight to the Chats collection.
 * GetPossibleAttendees turns target group ids into proposed members. ChangeChatParticipants reads
 * the current members, removes and adds the difference, then reads the membership again.
 * TrySynchWithMSTeams creates missing chats through a validator, syncs each chat's members and
 * folds all errors into one result.
 */
using Dapper;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.MsTeams.Chat;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.MsTeams
{
    public class ChatManager
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MsTeams.ChatManager));
        /// <summary>
        /// Sent with most Graph requests below so that Graph may return enum values added after the
        /// client library's enums were defined; GetChatParticipants and the final member read in
        /// ChangeChatParticipants do not send it.
        /// </summary>
        static HeaderOption HeaderIncludeUnknownEnumMembers = new HeaderOption("Prefer", "include-unknown-enum-members");

        public static async Task<Microsoft.Graph.Chat> CreateChat(MSTeamsSettings settings, string title)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));

            // A null client is turned into an exception here, so callers get a failure before any
            // request is built.
            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new System.NullReferenceException("Failed to get valid graph client.");

            // The owner has to be specified explicitly as it will not be set by default
            // see https://learn.microsoft.com/en-us/graph/api/chat-post-chats?view=graph-rest-1.0&tabs=csharp

            var list = new ChatMembersCollectionPage()
            {
                new AadUserConversationMember
                {
                    UserId = settings.TechnicalUserId(),
                    Roles = new List<string>() { "owner" },
                    AdditionalData = new Dictionary<string, object>()
                        {
                            {"user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{settings.TechnicalUserId()}')"}
                        }
                },
            };

            // Failures are logged and rethrown unchanged, so the caller still sees the Graph
            // exception.
            try
            {
                var chat = new Microsoft.Graph.Chat
                {
                    Topic = title,
                    ChatType = ChatType.Group,
                    Members = list
                };

                return await graphClient.Chats.Request(HeaderIncludeUnknownEnumMembers).AddAsync(chat);
            }
            catch(Exception e)
            {
                Log.Error("Failed to create chat", e);
                throw;
            }
        }

        /// <summary>
        /// Returns one member per row, mapped from ChatAttendee; an empty id list matches no rows
        /// and yields an empty list.
        /// </summary>
        public static List<AadUserConversationMember> GetPossibleAttendees(List<int> targetGroupIds)
        {
            // DISTINCT collapses a user found through several target groups into one row as long
            // as every selected column is equal. The LEFT JOIN keeps users without an external
            // reference, whose AzureAdId then comes back null. IsOwner is forced to false for
            // every row.
            var query = @"
SELECT DISTINCT
    uc.user_id AS VeldabexId,
    uc.email AS UserPrincipalName,
    er.azureAD_id AS AzureAdId,
    CAST(0 AS BIT) AS IsOwner
FROM
    tblUsersContacts AS uc
    JOIN tblUsersTargetGroups AS utg ON utg.UserCn = uc.user_id
    LEFT JOIN tblUserExternalReferences AS er ON er.user_id = uc.user_id
WHERE
    uc.contactType_id = 1
    AND uc.email IS NOT NULL -- this is used as ID for the ConversationMember so it has to have a value
    AND utg.targetGroup_id in (SELECT * FROM @targetGroupIds)
";

            using (IDbConnection db = Database.CreateConnection())
            {
                db.Open();
                // The ids go in as a table-valued parameter of type dbo.typeIntList with a single
                // column named id, which the query reads with SELECT * FROM @targetGroupIds.
                return db
                    .Query<ChatAttendee>(query, new
                    {
                        targetGroupIds = DbUtil.ConvertToDataTable<int>(targetGroupIds, "id").AsTableValuedParameter("dbo.typeIntList")
                    }, commandType: CommandType.Text, commandTimeout: Database.CommandTimeout)
                    .Select(a => a.GetChatParticipantInfo()).ToList();
            }
        }

        /// <summary>
        /// Writes TeamsChatId and WebURL back into the passed chat models when a chat is created,
        /// so the caller's objects change. Returns Ok only when no creation or membership error was
        /// collected.
        /// </summary>
        public Result TrySynchWithMSTeams(AppUser syncAdmin, List<Model.AdminTool.ContentManagement.ChatModel> veldabexChats)
        {
            // Keys are error texts compared without case, so chats that fail with the same text
            // are grouped under one heading, e.g. "No licence" and "no licence" both collect under
            // the first spelling.
            var errorsInCreatingChats = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
            var validator = new MsTeamsChatValidator();
            string errorMessage = string.Empty;
            foreach (var chat in veldabexChats)
            {
                // Only chats without a Teams id are created; chats that already have one skip
                // straight to the member sync.
                if (string.IsNullOrEmpty(chat.TeamsChatId)){
                    var result = validator.TryCreatingChat(syncAdmin, chat.Title);
                    if (result.Failure)
                    {
                        if (!errorsInCreatingChats.ContainsKey(result.Error))
                        {
                            errorsInCreatingChats.Add(result.Error, new List<string>() { chat.Title });
                        }
                        else
                        {
                            errorsInCreatingChats[result.Error].Add(chat.Title);
                        }
                    }
                    else
                    {
                        chat.TeamsChatId = result.Value.Id;
                        chat.WebURL = result.Value.WebUrl;
                    }
                }

                // The member sync runs for every chat, including ones whose creation just failed.
                // A failure here is reported right away under the chat's own title rather than
                // grouped.
                if (!validator.TryChangingChatMembers(syncAdmin, chat.TeamsChatId, chat.AssignedTargetGroups, out List<ChatAttendee> chatMembers, out string error))
                {
                    errorMessage += CreateErrorMessage(error, new List<string>() { chat.Title });
                    continue;
                }
                else
                {
                    // Builds one log entry per added user; null ids or e-mails are shown as empty
                    // quotes instead of throwing.
                    var usersInChat = chatMembers.Select(a =>
                    {
                        return "AzureAdId:'" + (a.AzureAdId?.ToString()??string.Empty) + "' - e-mail:'" + (a.UserPrincipalName??string.Empty) + "'";
                    });
                    Log.Info("Following users were added to chat with id '" + chat.TeamsChatId + "' : " + string.Join("; ", usersInChat));
                }
            }
            // Grouped creation errors are appended after all per-chat member errors, in dictionary
            // order.
            foreach(var error in errorsInCreatingChats)
            {
                errorMessage += CreateErrorMessage(error.Key, error.Value);
            }
            if(errorMessage.Length > 0)
            {
                return Result.Fail(errorMessage);
            }
            return Result.Ok();
        }

        /// <summary>
        /// Formats a heading followed by the names, each on its own HTML line; e.g. "Failed" with
        /// ["A","B"] gives "Failed&lt;br&gt;A&lt;br&gt;B". An empty list gives an empty string, so
        /// nothing is added to the message.
        /// </summary>
        private string CreateErrorMessage(string messsageTitle, List<string> names)
        {
            if (names.Count > 0)
            {
                return messsageTitle + "<br>" + string.Join("<br>", names);
            }
            return string.Empty;
        }

        /// <summary>
        /// A new factory and caching wrapper are built on every call; the client comes from the
        /// caching wrapper.
        /// </summary>
        private static GraphServiceClient GetAppClient(MSTeamsSettings settings)
        {
            var graphServiceClientFactory = new GraphServiceClientFactory(settings);
            var cachedFactory = new CachedGraphServiceClientFactory(graphServiceClientFactory);
            return cachedFactory.GetGraphServiceClient();
        }


        /// <summary>
        /// Unlike the other Graph methods, a missing client returns a failed result instead of
        /// throwing, and any exception after that point is also turned into a failed result
        /// carrying the exception message. Removals run before additions. Example with keepOwner
        /// true: current {owner T, U1, U2} and proposed {U2, U3} removes U1, keeps T and adds U3.
        /// </summary>
        public static async Task<Result<ChatParticipantChangeResult>> ChangeChatParticipants(
        MSTeamsSettings settings, string teamsChatId,
        IEnumerable<AadUserConversationMember> proposedParticipants, bool keepOwner = true)
        {
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            if (string.IsNullOrEmpty(teamsChatId)) throw new System.ArgumentNullException(nameof(teamsChatId));
            if (proposedParticipants == null) throw new System.ArgumentNullException(nameof(proposedParticipants));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) return Result.Fail<ChatParticipantChangeResult>("Failed to retrieve GraphServiceClient");

            var result = new ChatParticipantChangeResult();

            try
            {
                // Both the removal and the addition sets are computed against this snapshot taken
                // before any change, so removals made below do not affect which members are added.
                var currentMembership = await GetChatMembers(settings, teamsChatId);
                if (!currentMembership.Success) return Result.Fail<ChatParticipantChangeResult>($"Failed to retrieve chat members for chatId '{teamsChatId}'");
                var currentParticipants = currentMembership.Value;

                // remove any obsolete members, avoiding deleting the Owner
                // only delete users that have verifiable (non-null) IDs
                var deleteIds = currentParticipants
                    .Where(m => !keepOwner || !m.Roles.Contains("owner"))
                    .ToList()
                    .Except(proposedParticipants, ChatMemberComparer.UserIdComparer)
                    .Except(proposedParticipants.Where(p => string.IsNullOrEmpty(p.UserId)), ChatMemberComparer.EmailComparer);

                // Deletion goes through the membership id, not the user id. Each removal has its
                // own try block, so one failure is logged and the loop continues; only successful
                // removals are reported.
                foreach (var member in deleteIds)
                {
                    try
                    {
                        await graphClient.Chats[teamsChatId].Members[member.Id].Request(HeaderIncludeUnknownEnumMembers).DeleteAsync();
                        Log.InfoFormat("For teams chat ID '{0}' removed member: {1}", teamsChatId, JsonConvert.SerializeObject(member));
                        result.RemovedParticipants.Add(member);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception occurred when attempting to remove chat member: {JsonConvert.SerializeObject(member)}", ex);
                    }
                }

                // now find the candidate users. These must be "veldabex" users with a valid AAD identity.
                // Note that an attendee might already be in the list with a different ID, so they wouldn't show in the above list.

                var addIds = proposedParticipants
                    .Where(p => !string.IsNullOrEmpty(p.UserId))
                    .Except(currentParticipants, ChatMemberComparer.UserIdComparer)
                    .Union(proposedParticipants.Where(p => string.IsNullOrEmpty(p.UserId))
                        .Except(currentParticipants, ChatMemberComparer.UserIdComparer));

                // Like the removals, each addition is attempted separately and only those Graph
                // accepted are recorded in AddedParticipants.
                foreach (var member in addIds)
                {
                    try
                    {
                        await graphClient.Chats[teamsChatId].Members.Request(HeaderIncludeUnknownEnumMembers).AddAsync(member);
                        Log.InfoFormat("For teams chat ID '{0}' added member: {1}", teamsChatId, JsonConvert.SerializeObject(member));
                        result.AddedParticipants.Add(member);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception occurred when attempting to add chat member: {JsonConvert.SerializeObject(member)}", ex);
                    }
                }

                // now get the current ams
                var currentAms = await graphClient.Users[settings.TechnicalUserId()].Chats[teamsChatId].Members.Request().GetAsync();
                // The membership is read again after the changes so the result shows the chat as
                // Graph now holds it; members that are not AadUserConversationMember are left out.
                result.CurrentParticipants.AddRange(currentAms.OfType<AadUserConversationMember>());

                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                var msg = "Failed to change chat participants";
                Log.Error(msg, ex);
                return Result.Fail<ChatParticipantChangeResult>($"{msg}: {ex.Message}");
            }
        }

        /// <summary>
        /// Throws for an empty chat id or a missing client, but a Graph failure or a null page
        /// becomes a failed result. Only AadUserConversationMember entries are kept, so other
        /// member types are dropped.
        /// </summary>
        public static async Task<Result<List<AadUserConversationMember>>> GetChatMembers(MSTeamsSettings settings, string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) throw new System.ArgumentException("'chatId' cannot be null or empty.", nameof(chatId));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new System.NullReferenceException("Failed to acquire graph client.");

            try
            {
                var membershipPage = await graphClient.Users[settings.TechnicalUserId()].Chats[chatId].Members.Request(HeaderIncludeUnknownEnumMembers).GetAsync();
                if (membershipPage == null)
                {
                    throw new Exception($"Failed to retrieve chat members when searching with chatId '{chatId}'");
                }

                return Result.Ok(membershipPage.OfType<AadUserConversationMember>().ToList());
            }
            catch (Exception ex)
            {
                var msg = $"Exception occurred when trying to retrieve chat members for chat '{chatId ?? "<null>"}': ";
                Log.Error(msg, ex);
                return Result.Fail<List<AadUserConversationMember>>(msg);
            }
        }

        /// <summary>
        /// A missing chat and any Graph error both end as a failed result with a null value, after
        /// logging.
        /// </summary>
        public static async Task<Result<Microsoft.Graph.Chat>> GetChat(MSTeamsSettings settings, string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) throw new System.ArgumentException("'chatId' cannot be null or empty.", nameof(chatId));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new System.NullReferenceException("Graph has not been initialized for app-only auth");

            try
            {
                var result = await graphClient.Users[settings.TechnicalUserId()].Chats[chatId].Request(HeaderIncludeUnknownEnumMembers).GetAsync();

                if (result == null)
                {
                    throw new Exception($"Found 0 chats and expected exactly 1 when searching with chatId '{chatId}'");
                }
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                Log.Error("Found 0 chats and expected exactly 1 when searching with chatId '" + chatId + "'" + ex);
                return Result.Fail<Microsoft.Graph.Chat>((Microsoft.Graph.Chat)null);
            }
        }

        /// <summary>
        /// The chat is looked up first, so an unknown id returns false without a delete request;
        /// the delete then uses the id Graph returned. Any exception also yields false.
        /// </summary>
        public static async Task<bool> DeleteChat(MSTeamsSettings settings, string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) throw new System.ArgumentException("'chatId' cannot be null or empty.", nameof(chatId));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new System.NullReferenceException("Graph has not been initialized for app-only auth");

            try
            {
                var chat = await GetChat(settings, chatId);
                if (!chat.Success) return false;
                await graphClient.Users[settings.TechnicalUserId()].Chats[chat.Value.Id].Request(HeaderIncludeUnknownEnumMembers).DeleteAsync();
                return true;
            }
            catch(Exception ex)
            {
                Log.Error("Error deleting chat " + ex);
                return false;
            }
        }

        /// <summary>
        /// Unlike GetChatMembers, keeps members of every type and returns null, not a failed
        /// result, on error. AsList is Dapper's helper for turning the page into a List.
        /// </summary>
        public static async Task<List<ConversationMember>> GetChatParticipants(MSTeamsSettings settings, string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) throw new ArgumentException($"'{nameof(chatId)}' cannot be null or empty.", nameof(chatId));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new NullReferenceException("Graph has not been initialized for app-only auth");

            try
            {
                return (await graphClient.Users[settings.TechnicalUserId()].Chats[chatId].Members.Request().GetAsync()).AsList();
            }
            catch (Exception ex)
            {
                Log.Error("Error getting chat members" + ex);
                return null;
            }
        }

        /// <summary>
        /// Only the topic is set on the object sent, so the update changes nothing else on the
        /// chat. Returns the chat Graph sends back, or null after logging on any error.
        /// </summary>
        public static async Task<Microsoft.Graph.Chat> UpdateChat(MSTeamsSettings settings, string chatId, string title)
        {
            if (string.IsNullOrEmpty(chatId)) throw new ArgumentException($"'{nameof(chatId)}' cannot be null or empty.", nameof(chatId));

            var graphClient = GetAppClient(settings);
            if (graphClient == null) throw new NullReferenceException("Graph has not been initialized for app-only auth");

            try
            {
                var chat = new Microsoft.Graph.Chat { Topic = title // Set the new title here
                };
                return await graphClient.Chats[chatId].Request(HeaderIncludeUnknownEnumMembers).UpdateAsync(chat);
            }
            catch (Exception ex)
            {
                Log.Error("Error updating chat" + ex);
                return null;
            }
        }
    }
}
