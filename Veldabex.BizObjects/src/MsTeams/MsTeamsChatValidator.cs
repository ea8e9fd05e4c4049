/*
 * Runs the asynchronous chat calls of ChatManager with the MS Teams settings of the user's
 * mandator, blocking until each finishes, and turns exceptions into logged failures. Each call
 * runs on the thread pool and is waited on through Result, so faults arrive wrapped in an
 * AggregateException. ErrorText unwraps that and prefers the Graph service's error code to the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Veldabex.BizObjects.MsTeams.Chat;
using Veldabex.Core;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Runs the chat operations of <see cref="ChatManager"/> for a user's mandator and turns their
    /// faults into failed results with the service's error text.
    /// </summary>
    public class MsTeamsChatValidator
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MsTeamsChatValidator));

        public Result<Microsoft.Graph.Chat> TryCreatingChat(AppUser user, string title)
        {
            try
            {
                var chat = Task.Run(async () => await ChatManager.CreateChat(user.Mandator.VeldabexSettings.Features.MSTeams, title)).Result;
                return Result.Ok(chat);
            }
            catch (Exception e)
            {
                log.Error($"Failed to create chat '{title}'", e);
                return Result.Fail<Microsoft.Graph.Chat>(ErrorText(e));
            }
        }

        /// <summary>
        /// Makes the chat's members the users of the given target groups (keeping its owner).
        /// <paramref name="chatMembers"/> holds the members the chat has afterwards.
        /// </summary>
        public bool TryChangingChatMembers(AppUser user, string teamsChatId, IEnumerable<int> targetGroupIds, out List<ChatAttendee> chatMembers, out string error)
        {
            // The out values are set first, so every return path leaves a list and, on success, a
            // null error; on failure the list stays empty.
            chatMembers = new List<ChatAttendee>();
            error = null;
            try
            {
                // A null group list is passed on as an empty one.
                var proposed = ChatManager.GetPossibleAttendees((targetGroupIds ?? new List<int>()).ToList());
                var result = Task.Run(async () => await ChatManager.ChangeChatParticipants(user.Mandator.VeldabexSettings.Features.MSTeams, teamsChatId, proposed)).Result;
                // A failure the manager reports itself carries its own error text and is not
                // logged here.
                if (result.Failure)
                {
                    error = result.Error;
                    return false;
                }
                chatMembers = result.Value.CurrentParticipants.Select(ChatAttendee.FromChatMember).ToList();
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to change the members of chat '{teamsChatId}'", e);
                error = ErrorText(e);
                return false;
            }
        }

        public Result TryUpdatingChat(AppUser user, string teamsChatId, string title)
        {
            try
            {
                var chat = Task.Run(async () => await ChatManager.UpdateChat(user.Mandator.VeldabexSettings.Features.MSTeams, teamsChatId, title)).Result;
                // An update that returns no chat counts as a failure even though nothing was
                // thrown.
                return chat == null ? Result.Fail($"Failed to update chat '{teamsChatId}'") : Result.Ok();
            }
            catch (Exception e)
            {
                log.Error($"Failed to update chat '{teamsChatId}'", e);
                return Result.Fail(ErrorText(e));
            }
        }

        /// <summary>The service's error code (such as Forbidden), else the exception's message.</summary>
        internal static string ErrorText(Exception e)
        {
            // Only the first inner exception of an AggregateException is looked at; a
            // ServiceException with code Forbidden, for example, yields "Forbidden", and one with
            // an empty code yields its message.
            var inner = e is AggregateException ? e.InnerException ?? e : e;
            return inner is ServiceException se && !string.IsNullOrEmpty(se.Error?.Code) ? se.Error.Code : inner.Message;
        }
    }
}
