using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.MsTeams;
using Veldabex.Core;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class ChatModel : ObjectModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ChatModel));

        private List<int> _assignedTargetGroups = new List<int>();
        /// <summary>
        /// Start as empty strings rather than null, and loading only overwrites them with non-empty
        /// values.
        /// </summary>
        private string _teamsChatId = string.Empty;
        private string _webURL = string.Empty;

        public ChatModel(int? version = null)
            : base()
        {
            Version = version;
        }

        public string TeamsChatId
        {
            get => _teamsChatId;
            set
            {
                if (_teamsChatId != value)
                {
                    _teamsChatId = value;
                    ChangeDetected();
                }
            }
        }

        public string WebURL
        {
            get => _webURL;
            set
            {
                if (value != _webURL)
                {
                    _webURL = value;
                    ChangeDetected();
                }
            }
        }

        public ReadOnlyCollection<int> AssignedTargetGroups
        {
            get => _assignedTargetGroups.AsReadOnly();
        }

        /// <summary>
        /// Clears the list of Target Groups that are assigned to the chat
        /// </summary>
        /// <returns>true if target group difference detected</returns>
        public bool ClearTargetGroups()
        {
            if (_assignedTargetGroups.Any())
            {
                _assignedTargetGroups.Clear();
                ChangeDetected();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds a Target Group to list of Target Groups that are assigned to the chat
        /// </summary>
        /// <param name="targetGroupId">Identifier of the item to add</param>
        /// <returns>true if target group difference detected</returns>
        public bool AddTargetGroup(int targetGroupId)
        {
            if (!_assignedTargetGroups.Contains(targetGroupId))
            {
                _assignedTargetGroups.Add(targetGroupId);
                ChangeDetected();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a Target Group from the list of Target Groups that are assigned to the chat
        /// </summary>
        /// <param name="targetGroupId">Identifier of the item to remove</param>
        /// <returns>true if target group difference detected</returns>
        public bool RemoveTargetGroup(int targetGroupId)
        {
            if (_assignedTargetGroups.Contains(targetGroupId))
            {
                _assignedTargetGroups.Remove(targetGroupId);
                ChangeDetected();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Replace the list of Target Groups that are assigned to the chat with an updated collection
        /// </summary>
        /// <param name="targetGroups">The new collection</param>
        /// <returns>true if target group difference detected</returns>
        public bool ReplaceTargetGroups(IEnumerable<int> targetGroups)
        {
            var newItems = new List<int>(targetGroups);
            // The old list is replaced only when the contents differ, so passing an equal
            // collection causes no change flag.
            if (!WELRODOR.Utils.ValueEquality.AreListsEqual(newItems, _assignedTargetGroups))
            {
                _assignedTargetGroups = newItems;
                ChangeDetected();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Loads the data for detail view from db
        /// </summary>
        /// <param name="currentUser">Data for authorization checks</param>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            if (Id.HasValue == false)
            {
                log.Warn("ChatModel LoadDataFromDatabase() called when Id is null");
                return;
            }

            var objectData = BOObjects.GetObject(Id.Value, Version);

            if (objectData == null)
            {
                log.WarnFormat("Failed to retrieve Chat for Id '{0}' when calling LoadFromDatabase.", Id.Value);
                return;
            }

            Title = objectData["Title"].ToString();
            TitleForLearners = objectData["titleForLearnersAdmin"].ToString();
            Description = objectData["Description"].ToString();
            this.ModifiedData = new ModifiedData(objectData);

            var chat = BOChats.GetChatIdAndWebURL(Id.Value);
            if (!String.IsNullOrEmpty(chat.Item1))
            {
                // Fields are set directly so the loaded chat link does not count as a user change.
                _teamsChatId = chat.Item1;
            }

            if (!String.IsNullOrEmpty(chat.Item2))
            {
                _webURL = chat.Item2;
            }

            // Cleared first so repeated loads do not append duplicate target group ids.
            _assignedTargetGroups.Clear();
            var tgs = BOChats.SelectTargetGroups(Id.Value);
            // A null result from the query is treated as no assigned target groups; rows without
            // an id fall back to 0.
            var list = tgs == null ? new List<int>() : tgs.AsEnumerable().Select(row => Veldabex.DataAccess.DbUtil.GetColumnValue(row, "id", 0)).ToList();
            _assignedTargetGroups.AddRange(list);
        }

        /// <summary>
        /// Saves the data for detail view to db
        /// </summary>
        /// <param name="currentUser">Data for authorization checks</param>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            bool isNew = Id.HasValue == false;

            int version;
            Guid? tmpObjId = Id;
            // ChangeObject assigns the id for a new chat through the ref argument and returns the
            // new version number.
            BOObjects.ChangeObject(BOObjects.ObjectType.Chat, ref tmpObjId, currentUser.MandantId, Title, TitleForLearners, Description, currentUser, out version);
            Id = tmpObjId;
            Version = version;

            // Saved before synchronising so the chat record exists; saved again below if
            // synchronising changed the Teams chat id.
            BOChats.SaveChat(Id.Value, TeamsChatId, WebURL);

            BOChats.SaveAssignedTargetGroups(tmpObjId.Value, AssignedTargetGroups);

            var originalChat = _originalModel as ChatModel;

            // Teams is synchronised only for a new chat or when the assigned target groups
            // changed; originalChat is assumed to be set for an existing chat.
            if (isNew || !WELRODOR.Utils.ValueEquality.AreEnumerablesEqual(originalChat.AssignedTargetGroups, AssignedTargetGroups))
            {
                var updatingResult = new ChatManager().TrySynchWithMSTeams(currentUser, new List<ChatModel>() { this });
                // A failed synchronisation is only logged; the database save above is kept.
                if (updatingResult.Failure)
                {
                    log.Error($"Could not update Chat members for Veldabex chat ID '{Id.Value}'. Returned error '{updatingResult.Error}'");
                }

                if (isNew || originalChat.TeamsChatId != TeamsChatId)
                {
                    BOChats.SaveChat(Id.Value, TeamsChatId, WebURL);
                }
            }

            if (isNew == false)
            {
                // Renaming an existing chat also renames the chat topic in Teams; a failure there
                // is only logged.
                if (originalChat?.Title != this.Title)
                {
                    new MsTeamsChatValidator().TryUpdatingChat(currentUser, TeamsChatId, Title).OnFailure(failure =>
                    {
                        log.Error($"Could not update Chat Topic on MS Teams for chat ID '{TeamsChatId}'. Returned error '{failure.Error}'");
                    });
                }
            }
        }
    }
}
