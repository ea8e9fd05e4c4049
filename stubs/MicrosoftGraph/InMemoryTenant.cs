// Stand-in for the Microsoft Graph service: one Microsoft 365 tenant held in memory (users, groups and
// their members, users' directory roles, chats and their members, online meetings and their attendance reports). A client whose
// base URL is the tenant's works on it; every request reads or changes it. No token is checked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public class InMemoryTenant
    {
        private static readonly ConcurrentDictionary<string, InMemoryTenant> Hosted = new ConcurrentDictionary<string, InMemoryTenant>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new object();
        private long _version;
        private readonly Dictionary<string, Stamped<User>> _users = new Dictionary<string, Stamped<User>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GroupRecord> _groups = new Dictionary<string, GroupRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ChatRecord> _chats = new Dictionary<string, ChatRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MeetingRecord> _meetings = new Dictionary<string, MeetingRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _applicationOwners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _directoryRoles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Serves this tenant at <paramref name="baseUrl"/> (for instance https://graph.test/v1.0).</summary>
        public InMemoryTenant(string baseUrl)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            TenantId = Guid.NewGuid().ToString();
            Hosted[BaseUrl] = this;
        }

        public string BaseUrl { get; }
        public string TenantId { get; }

        /// <summary>Most items a collection answer holds; the rest follow through NextPageRequest.</summary>
        public int PageSize { get; set; } = 100;

        internal static InMemoryTenant At(string url)
        {
            var key = Hosted.Keys.Where(k => url != null && (url.Equals(k, StringComparison.OrdinalIgnoreCase) || url.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(k => k.Length).FirstOrDefault();
            if (key == null)
            {
                throw new ServiceException(new Error { Code = "generalException", Message = $"No Graph service answers at '{url}'." });
            }
            return Hosted[key];
        }

        // ---- directory: users, groups, memberships ----

        public User AddUser(User user)
        {
            lock (_lock)
            {
                var copy = Copy(user, null);
                copy.Id = copy.Id ?? Guid.NewGuid().ToString();
                copy.AdditionalData = null;
                _users[copy.Id] = new Stamped<User>(copy, ++_version);
                return Copy(copy, null);
            }
        }

        public void UpdateUser(string userId, Action<User> change)
        {
            lock (_lock)
            {
                var record = FindUser(userId);
                change(record.Item);
                record.Changed = ++_version;
            }
        }

        public void DeleteUser(string userId)
        {
            lock (_lock)
            {
                var record = FindUser(userId);
                record.Deleted = true;
                record.Changed = ++_version;
                foreach (var group in _groups.Values.Where(g => g.Members.TryGetValue(record.Item.Id, out var m) && !m.Removed))
                {
                    RemoveMember(group, record.Item.Id);
                }
            }
        }

        public Group AddGroup(Group group, params string[] memberIds)
        {
            lock (_lock)
            {
                var copy = Copy(group, null);
                copy.Id = copy.Id ?? Guid.NewGuid().ToString();
                copy.AdditionalData = null;
                var record = new GroupRecord(copy, ++_version);
                _groups[copy.Id] = record;
                foreach (var memberId in memberIds)
                {
                    AddGroupMember(copy.Id, memberId);
                }
                return Copy(copy, null);
            }
        }

        /// <summary>Adds a user, or another group (by its id), to the group.</summary>
        public void AddGroupMember(string groupId, string userId)
        {
            lock (_lock)
            {
                var group = FindGroup(groupId);
                var memberId = _groups.ContainsKey(userId ?? "") ? userId : FindUser(userId).Item.Id;
                group.Members[memberId] = new MemberChange(++_version, false);
            }
        }

        /// <summary>Gives the user the directory role of that name (Global Reader, say); the user's memberships list it.</summary>
        public void AddDirectoryRoleMember(string roleName, string userId)
        {
            lock (_lock)
            {
                var user = FindUser(userId);
                if (!_directoryRoles.TryGetValue(roleName, out var members))
                {
                    _directoryRoles[roleName] = members = new List<string>();
                }
                members.Add(user.Item.Id);
            }
        }

        public void RemoveGroupMember(string groupId, string userId)
        {
            lock (_lock)
            {
                var group = FindGroup(groupId);
                if (!group.Members.TryGetValue(userId, out var member) || member.Removed)
                {
                    throw ServiceException.NotFound($"Member '{userId}' of group '{groupId}'");
                }
                RemoveMember(group, userId);
            }
        }

        public void AddApplicationOwner(string appId, string userId)
        {
            lock (_lock)
            {
                FindUser(userId);
                if (!_applicationOwners.TryGetValue(appId, out var owners))
                {
                    _applicationOwners[appId] = owners = new List<string>();
                }
                owners.Add(userId);
            }
        }

        private void RemoveMember(GroupRecord group, string userId)
        {
            group.Members[userId] = new MemberChange(++_version, true);
        }

        internal User GetUser(string userId, string select)
        {
            lock (_lock)
            {
                return Copy(FindUser(userId).Item, select);
            }
        }

        internal List<DirectoryObject> GetMemberOf(string userId)
        {
            lock (_lock)
            {
                var user = FindUser(userId);
                // Directory roles come back with the role name as both their id and their display
                // name, whereas the service gives each directory role a GUID as its id.
                return _groups.Values.Where(g => g.Members.TryGetValue(user.Item.Id, out var m) && !m.Removed)
                    .Select(g => (DirectoryObject)Copy(g.Group, null))
                    .Concat(_directoryRoles.Where(r => r.Value.Contains(user.Item.Id)).Select(r => new DirectoryRole { Id = r.Key, DisplayName = r.Key })).ToList();
            }
        }

        internal List<DirectoryObject> GetGroupMembers(string groupId, string select)
        {
            lock (_lock)
            {
                return FindGroup(groupId).Members.Where(m => !m.Value.Removed)
                    .Select(m => _users.TryGetValue(m.Key, out var user) ? (DirectoryObject)Copy(user.Item, select) : Copy(_groups[m.Key].Group, null)).ToList();
            }
        }

        internal List<DirectoryObject> GetApplicationOwners(string appId)
        {
            lock (_lock)
            {
                if (!_applicationOwners.TryGetValue(appId, out var owners))
                {
                    throw ServiceException.NotFound($"Application '{appId}'");
                }
                return owners.Select(id => (DirectoryObject)Copy(_users[id].Item, null)).ToList();
            }
        }

        /// <summary>
        /// Users changed since <paramref name="deltaToken"/>: all users without a token, none for
        /// "latest"; deleted users come with "@removed". Returns the token of this state.
        /// </summary>
        internal List<User> UsersDelta(string deltaToken, string select, out string newToken)
        {
            lock (_lock)
            {
                long since = ParseDeltaToken(deltaToken);
                // The token handed back is this tenant's change counter written as a number,
                // whereas the service hands out an opaque token inside a deltaLink;
                // ParseDeltaToken refuses any number above the current counter.
                newToken = _version.ToString();
                var result = new List<User>();
                foreach (var record in _users.Values.Where(u => u.Changed > since).OrderBy(u => u.Changed))
                {
                    if (record.Deleted)
                    {
                        if (since == 0) continue;
                        result.Add(new User { Id = record.Item.Id, AdditionalData = new Dictionary<string, object> { { "@removed", new JObject { ["reason"] = "deleted" } } } });
                    }
                    else
                    {
                        result.Add(Copy(record.Item, select));
                    }
                }
                return result;
            }
        }

        /// <summary>Groups whose properties or members changed since the token, members' changes under "members@delta".</summary>
        internal List<Group> GroupsDelta(string deltaToken, out string newToken)
        {
            lock (_lock)
            {
                long since = ParseDeltaToken(deltaToken);
                newToken = _version.ToString();
                var result = new List<Group>();
                foreach (var record in _groups.Values)
                {
                    var changes = record.Members.Where(m => m.Value.Changed > since && !(since == 0 && m.Value.Removed)).ToList();
                    if (record.Changed <= since && changes.Count == 0) continue;
                    var group = Copy(record.Group, null);
                    if (changes.Count > 0)
                    {
                        var members = new JArray();
                        foreach (var change in changes)
                        {
                            var member = new JObject { ["@odata.type"] = _groups.ContainsKey(change.Key) ? "#microsoft.graph.group" : "#microsoft.graph.user", ["id"] = change.Key };
                            if (change.Value.Removed)
                            {
                                member["@removed"] = new JObject { ["reason"] = "deleted" };
                            }
                            members.Add(member);
                        }
                        group.AdditionalData = new Dictionary<string, object> { { "members@delta", members } };
                    }
                    result.Add(group);
                }
                return result;
            }
        }

        private long ParseDeltaToken(string deltaToken)
        {
            if (string.IsNullOrEmpty(deltaToken)) return 0;
            if (deltaToken == "latest") return _version;
            if (!long.TryParse(deltaToken, out long since) || since < 0 || since > _version)
            {
                throw ServiceException.BadRequest($"The delta token '{deltaToken}' is not valid for this tenant.");
            }
            return since;
        }

        private Stamped<User> FindUser(string idOrUpn)
        {
            if (idOrUpn != null && _users.TryGetValue(idOrUpn, out var user) && !user.Deleted) return user;
            var byUpn = _users.Values.FirstOrDefault(u => !u.Deleted && string.Equals(u.Item.UserPrincipalName, idOrUpn, StringComparison.OrdinalIgnoreCase));
            return byUpn ?? throw ServiceException.NotFound($"User '{idOrUpn}'");
        }

        private GroupRecord FindGroup(string groupId)
        {
            if (groupId != null && _groups.TryGetValue(groupId, out var group)) return group;
            throw ServiceException.NotFound($"Group '{groupId}'");
        }

        // ---- online meetings ----

        /// <summary>The meetings that <paramref name="organizerId"/> holds, as the service keeps them.</summary>
        public List<OnlineMeeting> Meetings(string organizerId)
        {
            lock (_lock)
            {
                var user = FindUser(organizerId);
                return _meetings.Values.Where(m => m.OrganizerId == user.Item.Id).Select(m => Clone(m.Meeting)).ToList();
            }
        }

        public void AddAttendanceReport(string meetingId, MeetingAttendanceReport report, IEnumerable<AttendanceRecord> records)
        {
            lock (_lock)
            {
                var meeting = FindMeeting(null, meetingId);
                var copy = Clone(report);
                copy.Id = copy.Id ?? Guid.NewGuid().ToString();
                meeting.Reports[copy.Id] = Tuple.Create(copy, records.Select(Clone).ToList());
            }
        }

        internal OnlineMeeting AddMeeting(string organizerId, OnlineMeeting meeting)
        {
            lock (_lock)
            {
                var user = FindUser(organizerId);
                var stored = Clone(meeting);
                stored.Id = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The join link is built from the stub's own meeting id and has no context query,
                // so it does not take the form of the service's links; FindMeetings matches it
                // only as the exact same string.
                stored.JoinWebUrl = $"https://teams.microsoft.com/l/meetup-join/{Uri.EscapeDataString(stored.Id)}/0";
                stored.CreationDateTime = DateTimeOffset.Now;
                stored.Participants = stored.Participants ?? new MeetingParticipants();
                stored.Participants.Attendees = CheckAttendees(stored.Participants.Attendees ?? new List<MeetingParticipantInfo>());
                stored.Participants.Organizer = new MeetingParticipantInfo
                {
                    Identity = new IdentitySet { User = new Identity { Id = user.Item.Id, DisplayName = user.Item.DisplayName } },
                    Role = OnlineMeetingRole.Presenter,
                    Upn = user.Item.UserPrincipalName
                };
                _meetings[stored.Id] = new MeetingRecord { OrganizerId = user.Item.Id, Meeting = stored };
                return Clone(stored);
            }
        }

        internal OnlineMeeting GetMeeting(string organizerId, string meetingId)
        {
            lock (_lock)
            {
                return Clone(FindMeeting(organizerId, meetingId).Meeting);
            }
        }

        internal List<OnlineMeeting> FindMeetings(string organizerId, string filter)
        {
            var match = System.Text.RegularExpressions.Regex.Match(filter ?? string.Empty, @"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success || !match.Groups[1].Value.Equals("joinWebUrl", StringComparison.OrdinalIgnoreCase))
            {
                throw ServiceException.BadRequest($"Filter '{filter}' is not supported: online meetings are found by JoinWebUrl.");
            }
            var url = match.Groups[2].Value.Replace("''", "'");
            return Meetings(organizerId).Where(m => m.JoinWebUrl == url).ToList();
        }

        /// <summary>PATCH: every property the change carries replaces the stored one.</summary>
        internal OnlineMeeting UpdateMeeting(string organizerId, string meetingId, OnlineMeeting change)
        {
            lock (_lock)
            {
                var stored = FindMeeting(organizerId, meetingId).Meeting;
                var patch = Clone(change);
                foreach (var property in typeof(OnlineMeeting).GetProperties().Where(p => p.DeclaringType == typeof(OnlineMeeting)))
                {
                    var value = property.GetValue(patch);
                    if (value == null || property.Name == nameof(OnlineMeeting.JoinWebUrl) || property.Name == nameof(OnlineMeeting.CreationDateTime)) continue;
                    if (property.Name == nameof(OnlineMeeting.Participants))
                    {
                        if (patch.Participants.Attendees != null)
                        {
                            stored.Participants.Attendees = CheckAttendees(patch.Participants.Attendees);
                        }
                        continue;
                    }
                    property.SetValue(stored, value);
                }
                return Clone(stored);
            }
        }

        internal void DeleteMeeting(string organizerId, string meetingId)
        {
            lock (_lock)
            {
                FindMeeting(organizerId, meetingId);
                _meetings.Remove(meetingId);
            }
        }

        internal List<MeetingAttendanceReport> GetAttendanceReports(string organizerId, string meetingId)
        {
            lock (_lock)
            {
                return FindMeeting(organizerId, meetingId).Reports.Values.Select(r => Clone(r.Item1)).ToList();
            }
        }

        internal List<AttendanceRecord> GetAttendanceRecords(string organizerId, string meetingId, string reportId)
        {
            lock (_lock)
            {
                if (!FindMeeting(organizerId, meetingId).Reports.TryGetValue(reportId ?? string.Empty, out var report))
                {
                    throw ServiceException.NotFound($"Attendance report '{reportId}'");
                }
                return report.Item2.Select(Clone).ToList();
            }
        }

        /// <summary>
        /// Attendees that are users of this tenant are marked with their identity provider "AAD";
        /// presenters and co-organizers must be such users.
        /// </summary>
        private List<MeetingParticipantInfo> CheckAttendees(IEnumerable<MeetingParticipantInfo> attendees)
        {
            var result = attendees.ToList();
            foreach (var attendee in result)
            {
                var userId = attendee.Identity?.User?.Id;
                var user = userId == null ? null : _users.Values.FirstOrDefault(u => !u.Deleted && string.Equals(u.Item.Id, userId, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                {
                    attendee.Identity.User.AdditionalData = attendee.Identity.User.AdditionalData ?? new Dictionary<string, object>();
                    attendee.Identity.User.AdditionalData["identityProvider"] = "AAD";
                    attendee.Identity.User.DisplayName = user.Item.DisplayName;
                }
                else if (attendee.Role == OnlineMeetingRole.Presenter || attendee.Role == OnlineMeetingRole.Coorganizer)
                {
                    throw ServiceException.BadRequest("Assigning 'presenter' or 'coorganizer' role to non AAD attendees is not allowed.");
                }
            }
            return result;
        }

        private MeetingRecord FindMeeting(string organizerId, string meetingId)
        {
            if (meetingId != null && _meetings.TryGetValue(meetingId, out var meeting)
                && (organizerId == null || meeting.OrganizerId == FindUser(organizerId).Item.Id))
            {
                return meeting;
            }
            throw ServiceException.NotFound($"Online meeting '{meetingId}'");
        }

        // ---- chats ----

        /// <summary>The members of a chat, as the service keeps them.</summary>
        public List<AadUserConversationMember> ChatMembers(string chatId)
        {
            lock (_lock)
            {
                return FindChat(null, chatId).Members.Select(CopyMember).ToList();
            }
        }

        internal Chat AddChat(Chat chat)
        {
            lock (_lock)
            {
                // Every call makes a new chat, even a oneOnOne chat between users who already
                // share one, which the service would return instead; the two-member rule of a
                // oneOnOne chat is not checked here either.
                var record = new ChatRecord
                {
                    Chat = new Chat
                    {
                        Id = $"19:{Guid.NewGuid():N}@thread.v2",
                        Topic = chat.Topic,
                        ChatType = chat.ChatType ?? ChatType.Group,
                        CreatedDateTime = DateTimeOffset.Now,
                        LastUpdatedDateTime = DateTimeOffset.Now
                    }
                };
                record.Chat.WebUrl = $"https://teams.microsoft.com/l/chat/{Uri.EscapeDataString(record.Chat.Id)}/0?tenantId={TenantId}";
                foreach (var member in chat.Members ?? new ChatMembersCollectionPage())
                {
                    record.Members.Add(NewMember(record, member));
                }
                if (!record.Members.Any(m => m.Roles.Contains("owner")))
                {
                    throw ServiceException.BadRequest("A chat needs an owner among its members.");
                }
                _chats[record.Chat.Id] = record;
                return CopyChat(record);
            }
        }

        internal Chat GetChat(string userId, string chatId)
        {
            lock (_lock)
            {
                return CopyChat(FindChat(userId, chatId));
            }
        }

        internal Chat UpdateChat(string userId, string chatId, Chat change)
        {
            lock (_lock)
            {
                var record = FindChat(userId, chatId);
                if (change.Topic != null) record.Chat.Topic = change.Topic;
                record.Chat.LastUpdatedDateTime = DateTimeOffset.Now;
                return CopyChat(record);
            }
        }

        internal void DeleteChat(string userId, string chatId)
        {
            lock (_lock)
            {
                var record = FindChat(userId, chatId);
                _chats.Remove(record.Chat.Id);
            }
        }

        internal List<ConversationMember> GetChatMembers(string userId, string chatId)
        {
            lock (_lock)
            {
                return FindChat(userId, chatId).Members.Select(m => (ConversationMember)CopyMember(m)).ToList();
            }
        }

        internal ConversationMember AddChatMember(string userId, string chatId, ConversationMember member)
        {
            lock (_lock)
            {
                var record = FindChat(userId, chatId);
                var added = NewMember(record, member);
                if (record.Members.Any(m => m.UserId == added.UserId))
                {
                    throw new ServiceException(new Error { Code = "Conflict", Message = $"User '{added.UserId}' is already a member of the chat." }, System.Net.HttpStatusCode.Conflict);
                }
                record.Members.Add(added);
                return CopyMember(added);
            }
        }

        internal void DeleteChatMember(string userId, string chatId, string membershipId)
        {
            lock (_lock)
            {
                var record = FindChat(userId, chatId);
                var member = record.Members.FirstOrDefault(m => m.Id == membershipId) ?? throw ServiceException.NotFound($"Chat member '{membershipId}'");
                record.Members.Remove(member);
            }
        }

        /// <summary>A chat member names its user by UserId or by "user@odata.bind" (users('id or upn')).</summary>
        private AadUserConversationMember NewMember(ChatRecord chat, ConversationMember member)
        {
            var aad = member as AadUserConversationMember;
            string userRef = aad?.UserId;
            if (string.IsNullOrEmpty(userRef) && member.AdditionalData != null && member.AdditionalData.TryGetValue("user@odata.bind", out var bind))
            {
                var match = System.Text.RegularExpressions.Regex.Match(bind?.ToString() ?? string.Empty, @"users\('([^']+)'\)");
                userRef = match.Success ? match.Groups[1].Value : null;
            }
            if (string.IsNullOrEmpty(userRef))
            {
                throw ServiceException.BadRequest("A chat member must name a user.");
            }
            var user = FindUser(userRef).Item;
            return new AadUserConversationMember
            {
                Id = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                UserId = user.Id,
                Email = user.Mail ?? user.UserPrincipalName,
                DisplayName = user.DisplayName,
                TenantId = TenantId,
                Roles = (member.Roles ?? new List<string>()).ToList()
            };
        }

        private ChatRecord FindChat(string userId, string chatId)
        {
            if (chatId != null && _chats.TryGetValue(chatId, out var chat)
                && (userId == null || chat.Members.Any(m => m.UserId == FindUser(userId).Item.Id)))
            {
                return chat;
            }
            throw ServiceException.NotFound($"Chat '{chatId}'");
        }

        private static Chat CopyChat(ChatRecord record)
        {
            return new Chat
            {
                Id = record.Chat.Id,
                Topic = record.Chat.Topic,
                ChatType = record.Chat.ChatType,
                CreatedDateTime = record.Chat.CreatedDateTime,
                LastUpdatedDateTime = record.Chat.LastUpdatedDateTime,
                WebUrl = record.Chat.WebUrl
            };
        }

        private static AadUserConversationMember CopyMember(AadUserConversationMember m)
        {
            return new AadUserConversationMember { Id = m.Id, UserId = m.UserId, Email = m.Email, DisplayName = m.DisplayName, TenantId = m.TenantId, Roles = m.Roles.ToList() };
        }

        // ---- copies ----

        internal static T Clone<T>(T value)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }

        /// <summary>A copy with only the properties named in <paramref name="select"/> (Graph's camelCase names), or all of them.</summary>
        private static T Copy<T>(T item, string select) where T : DirectoryObject, new()
        {
            var names = string.IsNullOrEmpty(select) ? null : new HashSet<string>(select.Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            var copy = new T();
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                if (names != null && property.Name != nameof(Entity.Id) && !names.Contains(property.Name)) continue;
                var value = property.GetValue(item);
                property.SetValue(copy, value is List<string> list ? new List<string>(list) : value);
            }
            if (item.AdditionalData != null) copy.AdditionalData = new Dictionary<string, object>(item.AdditionalData);
            return copy;
        }

        private class Stamped<T>
        {
            public Stamped(T item, long changed) { Item = item; Changed = changed; }
            public T Item;
            public long Changed;
            public bool Deleted;
        }

        private class MemberChange
        {
            public MemberChange(long changed, bool removed) { Changed = changed; Removed = removed; }
            public readonly long Changed;
            public readonly bool Removed;
        }

        private class GroupRecord
        {
            public GroupRecord(Group group, long changed) { Group = group; Changed = changed; }
            public readonly Group Group;
            public readonly long Changed;
            public readonly Dictionary<string, MemberChange> Members = new Dictionary<string, MemberChange>(StringComparer.OrdinalIgnoreCase);
        }

        private class ChatRecord
        {
            public Chat Chat;
            public readonly List<AadUserConversationMember> Members = new List<AadUserConversationMember>();
        }

        private class MeetingRecord
        {
            public string OrganizerId;
            public OnlineMeeting Meeting;
            public readonly Dictionary<string, Tuple<MeetingAttendanceReport, List<AttendanceRecord>>> Reports = new Dictionary<string, Tuple<MeetingAttendanceReport, List<AttendanceRecord>>>();
        }
    }
}
