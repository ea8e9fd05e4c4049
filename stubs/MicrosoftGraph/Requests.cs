// Stand-in for the Microsoft Graph 4.x client: request builders and requests. Each request is
// authenticated through the client's provider, then read from or applied to the client's tenant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }

        protected string AppendSegmentToRequestUrl(string segment)
        {
            // Escapes the segment and turns null into an empty segment here; the Graph client's
            // builders join the segment as given.
            return RequestUrl + "/" + Uri.EscapeDataString(segment ?? string.Empty);
        }
    }

    public abstract class BaseRequest
    {
        protected BaseRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options)
        {
            RequestUrl = requestUrl;
            Client = client;
            foreach (var option in options ?? Enumerable.Empty<Option>())
            {
                if (option is HeaderOption header) Headers.Add(header);
                if (option is QueryOption query) QueryOptions.Add(query);
            }
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }
        public IList<HeaderOption> Headers { get; } = new List<HeaderOption>();
        public IList<QueryOption> QueryOptions { get; } = new List<QueryOption>();

        /// <summary>
        /// Only $select, $filter and $deltatoken are read back by the requests here; other options
        /// such as $top have no effect, unlike on Graph.
        /// </summary>
        protected string Query(string name)
        {
            return QueryOptions.LastOrDefault(q => q.Name == name)?.Value;
        }

        protected void SetQuery(string name, string value)
        {
            // Earlier options of the same name are dropped here, so a second Select or Filter
            // replaces the first; the Graph client's Select and Filter add one more QueryOption.
            foreach (var old in QueryOptions.Where(q => q.Name == name).ToList()) QueryOptions.Remove(old);
            QueryOptions.Add(new QueryOption(name, value));
        }

        /// <summary>
        /// The message is built only so the authentication provider can see it, and it is disposed
        /// unsent: the client's HttpProvider is never called, query options never reach a URL, and
        /// apply reads the tenant at the client's base URL directly, where the Graph client sends
        /// the request and parses the answer.
        /// </summary>
        protected async Task<T> SendAsync<T>(HttpMethod method, Func<InMemoryTenant, T> apply)
        {
            using (var message = new HttpRequestMessage(method, RequestUrl))
            {
                foreach (var header in Headers) message.Headers.TryAddWithoutValidation(header.Name, header.Value);
                if (Client.AuthenticationProvider != null) await Client.AuthenticationProvider.AuthenticateRequestAsync(message);
            }
            return apply(InMemoryTenant.At(Client.BaseUrl));
        }
    }

    // ---- users ----

    public class GraphServiceUsersCollectionRequestBuilder : BaseRequestBuilder
    {
        public GraphServiceUsersCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public UserRequestBuilder this[string id] => new UserRequestBuilder(AppendSegmentToRequestUrl(id), Client, id);

        public DeltaRequestBuilder<User> Delta()
        {
            return new DeltaRequestBuilder<User>(RequestUrl + "/delta", Client, (tenant, token, select) => (tenant.UsersDelta(token, select, out var next), next));
        }
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;

        public UserRequestBuilder(string requestUrl, GraphServiceClient client, string userId) : base(requestUrl, client) { _userId = userId; }

        public UserRequest Request(params Option[] options) => new UserRequest(RequestUrl, Client, options, _userId);

        public UserOnlineMeetingsCollectionRequestBuilder OnlineMeetings => new UserOnlineMeetingsCollectionRequestBuilder(AppendSegmentToRequestUrl("onlineMeetings"), Client, _userId);

        public ChatsCollectionRequestBuilder Chats => new ChatsCollectionRequestBuilder(AppendSegmentToRequestUrl("chats"), Client, _userId);

        /// <summary>
        /// Select on this request is ignored here, as on Owners, while group Members passes it
        /// through; Graph applies $select to all three.
        /// </summary>
        public DirectoryObjectsCollectionRequestBuilder MemberOf => new DirectoryObjectsCollectionRequestBuilder(AppendSegmentToRequestUrl("memberOf"), Client, (tenant, select) => tenant.GetMemberOf(_userId));
    }

    public class UserRequest : BaseRequest
    {
        private readonly string _userId;

        public UserRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId) : base(requestUrl, client, options) { _userId = userId; }

        public UserRequest Select(string value)
        {
            SetQuery("$select", value);
            return this;
        }

        public Task<User> GetAsync() => SendAsync(HttpMethod.Get, tenant => tenant.GetUser(_userId, Query("$select")));
    }

    // ---- groups, directory objects, applications ----

    public class GraphServiceGroupsCollectionRequestBuilder : BaseRequestBuilder
    {
        public GraphServiceGroupsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public GroupRequestBuilder this[string id] => new GroupRequestBuilder(AppendSegmentToRequestUrl(id), Client, id);

        public DeltaRequestBuilder<Group> Delta()
        {
            // The $select value is ignored for group delta here, though it is passed on for users;
            // Graph applies $select to both.
            return new DeltaRequestBuilder<Group>(RequestUrl + "/delta", Client, (tenant, token, select) => (tenant.GroupsDelta(token, out var next), next));
        }
    }

    public class GroupRequestBuilder : BaseRequestBuilder
    {
        private readonly string _groupId;

        public GroupRequestBuilder(string requestUrl, GraphServiceClient client, string groupId) : base(requestUrl, client) { _groupId = groupId; }

        public DirectoryObjectsCollectionRequestBuilder Members => new DirectoryObjectsCollectionRequestBuilder(AppendSegmentToRequestUrl("members"), Client, (tenant, select) => tenant.GetGroupMembers(_groupId, select));
    }

    public class GraphServiceApplicationsCollectionRequestBuilder : BaseRequestBuilder
    {
        public GraphServiceApplicationsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public ApplicationRequestBuilder this[string id] => new ApplicationRequestBuilder(AppendSegmentToRequestUrl(id), Client, id);
    }

    public class ApplicationRequestBuilder : BaseRequestBuilder
    {
        private readonly string _appId;

        public ApplicationRequestBuilder(string requestUrl, GraphServiceClient client, string appId) : base(requestUrl, client) { _appId = appId; }

        public DirectoryObjectsCollectionRequestBuilder Owners => new DirectoryObjectsCollectionRequestBuilder(AppendSegmentToRequestUrl("owners"), Client, (tenant, select) => tenant.GetApplicationOwners(_appId));
    }

    public class DirectoryObjectsCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly Func<InMemoryTenant, string, List<DirectoryObject>> _read;

        public DirectoryObjectsCollectionRequestBuilder(string requestUrl, GraphServiceClient client, Func<InMemoryTenant, string, List<DirectoryObject>> read) : base(requestUrl, client) { _read = read; }

        public DirectoryObjectsCollectionRequest Request(params Option[] options) => new DirectoryObjectsCollectionRequest(RequestUrl, Client, options, _read);
    }

    public class DirectoryObjectsCollectionRequest : BaseRequest
    {
        private readonly Func<InMemoryTenant, string, List<DirectoryObject>> _read;

        public DirectoryObjectsCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, Func<InMemoryTenant, string, List<DirectoryObject>> read)
            : base(requestUrl, client, options) { _read = read; }

        public DirectoryObjectsCollectionRequest Select(string value)
        {
            SetQuery("$select", value);
            return this;
        }

        public Task<PagedCollectionPage<DirectoryObject>> GetAsync()
        {
            return SendAsync(HttpMethod.Get, tenant => PagedCollectionPage<DirectoryObject>.Of(_read(tenant, Query("$select")), tenant.PageSize, 0, RequestUrl, null));
        }
    }

    /// <summary>A delta query: the items changed since the request's $deltatoken, the new token in "@odata.deltaLink" of the last page.</summary>
    public class DeltaRequestBuilder<T> : BaseRequestBuilder
    {
        private readonly Func<InMemoryTenant, string, string, (List<T>, string)> _read;

        public DeltaRequestBuilder(string requestUrl, GraphServiceClient client, Func<InMemoryTenant, string, string, (List<T>, string)> read) : base(requestUrl, client) { _read = read; }

        public DeltaRequest<T> Request(IEnumerable<Option> options) => new DeltaRequest<T>(RequestUrl, Client, options, _read);

        public DeltaRequest<T> Request() => Request(null);
    }

    public class DeltaRequest<T> : BaseRequest
    {
        private readonly Func<InMemoryTenant, string, string, (List<T>, string)> _read;

        public DeltaRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, Func<InMemoryTenant, string, string, (List<T>, string)> read)
            : base(requestUrl, client, options) { _read = read; }

        public DeltaRequest<T> Select(string value)
        {
            SetQuery("$select", value);
            return this;
        }

        public Task<PagedCollectionPage<T>> GetAsync()
        {
            return SendAsync(HttpMethod.Get, tenant =>
            {
                var (items, token) = _read(tenant, Query("$deltatoken"), Query("$select"));
                var deltaLink = new Dictionary<string, object> { { "@odata.deltaLink", RequestUrl + "?$deltatoken=" + Uri.EscapeDataString(token) } };
                return PagedCollectionPage<T>.Of(items, tenant.PageSize, 0, RequestUrl, deltaLink);
            });
        }
    }

    // ---- online meetings ----

    public class UserOnlineMeetingsCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;

        public UserOnlineMeetingsCollectionRequestBuilder(string requestUrl, GraphServiceClient client, string userId) : base(requestUrl, client) { _userId = userId; }

        public UserOnlineMeetingsCollectionRequest Request(params Option[] options) => new UserOnlineMeetingsCollectionRequest(RequestUrl, Client, options, _userId);

        public OnlineMeetingRequestBuilder this[string id] => new OnlineMeetingRequestBuilder(AppendSegmentToRequestUrl(id), Client, _userId, id);
    }

    public class UserOnlineMeetingsCollectionRequest : BaseRequest
    {
        private readonly string _userId;

        public UserOnlineMeetingsCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId) : base(requestUrl, client, options) { _userId = userId; }

        public UserOnlineMeetingsCollectionRequest Filter(string value)
        {
            SetQuery("$filter", value);
            return this;
        }

        public Task<OnlineMeeting> AddAsync(OnlineMeeting onlineMeeting) => SendAsync(HttpMethod.Post, tenant => tenant.AddMeeting(_userId, onlineMeeting));

        public Task<IUserOnlineMeetingsCollectionPage> GetAsync()
        {
            // All matches come back in one page, and these page types carry no NextPageRequest,
            // unlike the Graph client's collection pages; the same holds for attendance reports,
            // attendance records and chat members.
            return SendAsync(HttpMethod.Get, tenant => (IUserOnlineMeetingsCollectionPage)new UserOnlineMeetingsCollectionPage(tenant.FindMeetings(_userId, Query("$filter"))));
        }
    }

    public class OnlineMeetingRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _meetingId;

        public OnlineMeetingRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string meetingId) : base(requestUrl, client)
        {
            _userId = userId;
            _meetingId = meetingId;
        }

        public OnlineMeetingRequest Request(params Option[] options) => new OnlineMeetingRequest(RequestUrl, Client, options, _userId, _meetingId);

        public MeetingAttendanceReportsCollectionRequestBuilder AttendanceReports => new MeetingAttendanceReportsCollectionRequestBuilder(AppendSegmentToRequestUrl("attendanceReports"), Client, _userId, _meetingId);
    }

    public class OnlineMeetingRequest : BaseRequest
    {
        private readonly string _userId;
        private readonly string _meetingId;

        public OnlineMeetingRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId, string meetingId) : base(requestUrl, client, options)
        {
            _userId = userId;
            _meetingId = meetingId;
        }

        public Task<OnlineMeeting> GetAsync() => SendAsync(HttpMethod.Get, tenant => tenant.GetMeeting(_userId, _meetingId));

        public Task<OnlineMeeting> UpdateAsync(OnlineMeeting onlineMeeting) => SendAsync(new HttpMethod("PATCH"), tenant => tenant.UpdateMeeting(_userId, _meetingId, onlineMeeting));

        public Task DeleteAsync() => SendAsync(HttpMethod.Delete, tenant => { tenant.DeleteMeeting(_userId, _meetingId); return true; });
    }

    public class MeetingAttendanceReportsCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _meetingId;

        public MeetingAttendanceReportsCollectionRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string meetingId) : base(requestUrl, client)
        {
            _userId = userId;
            _meetingId = meetingId;
        }

        public MeetingAttendanceReportsCollectionRequest Request(params Option[] options) => new MeetingAttendanceReportsCollectionRequest(RequestUrl, Client, options, _userId, _meetingId);

        public MeetingAttendanceReportRequestBuilder this[string id] => new MeetingAttendanceReportRequestBuilder(AppendSegmentToRequestUrl(id), Client, _userId, _meetingId, id);
    }

    public class MeetingAttendanceReportsCollectionRequest : BaseRequest
    {
        private readonly string _userId;
        private readonly string _meetingId;

        public MeetingAttendanceReportsCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId, string meetingId) : base(requestUrl, client, options)
        {
            _userId = userId;
            _meetingId = meetingId;
        }

        public Task<IMeetingAttendanceReportsCollectionPage> GetAsync()
        {
            return SendAsync(HttpMethod.Get, tenant => (IMeetingAttendanceReportsCollectionPage)new MeetingAttendanceReportsCollectionPage(tenant.GetAttendanceReports(_userId, _meetingId)));
        }
    }

    public class MeetingAttendanceReportRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _meetingId;
        private readonly string _reportId;

        public MeetingAttendanceReportRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string meetingId, string reportId) : base(requestUrl, client)
        {
            _userId = userId;
            _meetingId = meetingId;
            _reportId = reportId;
        }

        public AttendanceRecordsCollectionRequestBuilder AttendanceRecords => new AttendanceRecordsCollectionRequestBuilder(AppendSegmentToRequestUrl("attendanceRecords"), Client, tenant => tenant.GetAttendanceRecords(_userId, _meetingId, _reportId));
    }

    public class AttendanceRecordsCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly Func<InMemoryTenant, List<AttendanceRecord>> _read;

        public AttendanceRecordsCollectionRequestBuilder(string requestUrl, GraphServiceClient client, Func<InMemoryTenant, List<AttendanceRecord>> read) : base(requestUrl, client) { _read = read; }

        public AttendanceRecordsCollectionRequest Request(params Option[] options) => new AttendanceRecordsCollectionRequest(RequestUrl, Client, options, _read);
    }

    public class AttendanceRecordsCollectionRequest : BaseRequest
    {
        private readonly Func<InMemoryTenant, List<AttendanceRecord>> _read;

        public AttendanceRecordsCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, Func<InMemoryTenant, List<AttendanceRecord>> read) : base(requestUrl, client, options) { _read = read; }

        public Task<IMeetingAttendanceReportAttendanceRecordsCollectionPage> GetAsync()
        {
            return SendAsync(HttpMethod.Get, tenant => (IMeetingAttendanceReportAttendanceRecordsCollectionPage)new MeetingAttendanceReportAttendanceRecordsCollectionPage(_read(tenant)));
        }
    }

    // ---- chats ----

    /// <summary>/chats, or /users/{id}/chats when <c>userId</c> is given: then only chats that user is a member of are found.</summary>
    public class ChatsCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;

        public ChatsCollectionRequestBuilder(string requestUrl, GraphServiceClient client, string userId) : base(requestUrl, client) { _userId = userId; }

        public ChatsCollectionRequest Request(params Option[] options) => new ChatsCollectionRequest(RequestUrl, Client, options);

        public ChatRequestBuilder this[string id] => new ChatRequestBuilder(AppendSegmentToRequestUrl(id), Client, _userId, id);
    }

    public class ChatsCollectionRequest : BaseRequest
    {
        public ChatsCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options) : base(requestUrl, client, options) { }

        public Task<Chat> AddAsync(Chat chat) => SendAsync(HttpMethod.Post, tenant => tenant.AddChat(chat));
    }

    public class ChatRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _chatId;

        public ChatRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string chatId) : base(requestUrl, client)
        {
            _userId = userId;
            _chatId = chatId;
        }

        public ChatRequest Request(params Option[] options) => new ChatRequest(RequestUrl, Client, options, _userId, _chatId);

        public ChatMembersCollectionRequestBuilder Members => new ChatMembersCollectionRequestBuilder(AppendSegmentToRequestUrl("members"), Client, _userId, _chatId);
    }

    public class ChatRequest : BaseRequest
    {
        private readonly string _userId;
        private readonly string _chatId;

        public ChatRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId, string chatId) : base(requestUrl, client, options)
        {
            _userId = userId;
            _chatId = chatId;
        }

        public Task<Chat> GetAsync() => SendAsync(HttpMethod.Get, tenant => tenant.GetChat(_userId, _chatId));

        public Task<Chat> UpdateAsync(Chat chat) => SendAsync(new HttpMethod("PATCH"), tenant => tenant.UpdateChat(_userId, _chatId, chat));

        public Task DeleteAsync() => SendAsync(HttpMethod.Delete, tenant => { tenant.DeleteChat(_userId, _chatId); return true; });
    }

    public class ChatMembersCollectionRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _chatId;

        public ChatMembersCollectionRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string chatId) : base(requestUrl, client)
        {
            _userId = userId;
            _chatId = chatId;
        }

        public ChatMembersCollectionRequest Request(params Option[] options) => new ChatMembersCollectionRequest(RequestUrl, Client, options, _userId, _chatId);

        public ConversationMemberRequestBuilder this[string id] => new ConversationMemberRequestBuilder(AppendSegmentToRequestUrl(id), Client, _userId, _chatId, id);
    }

    public class ChatMembersCollectionRequest : BaseRequest
    {
        private readonly string _userId;
        private readonly string _chatId;

        public ChatMembersCollectionRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId, string chatId) : base(requestUrl, client, options)
        {
            _userId = userId;
            _chatId = chatId;
        }

        public Task<IChatMembersCollectionPage> GetAsync()
        {
            return SendAsync(HttpMethod.Get, tenant => (IChatMembersCollectionPage)new ChatMembersCollectionPage(tenant.GetChatMembers(_userId, _chatId)));
        }

        public Task<ConversationMember> AddAsync(ConversationMember member) => SendAsync(HttpMethod.Post, tenant => tenant.AddChatMember(_userId, _chatId, member));
    }

    public class ConversationMemberRequestBuilder : BaseRequestBuilder
    {
        private readonly string _userId;
        private readonly string _chatId;
        private readonly string _memberId;

        public ConversationMemberRequestBuilder(string requestUrl, GraphServiceClient client, string userId, string chatId, string memberId) : base(requestUrl, client)
        {
            _userId = userId;
            _chatId = chatId;
            _memberId = memberId;
        }

        public ConversationMemberRequest Request(params Option[] options) => new ConversationMemberRequest(RequestUrl, Client, options, _userId, _chatId, _memberId);
    }

    public class ConversationMemberRequest : BaseRequest
    {
        private readonly string _userId;
        private readonly string _chatId;
        private readonly string _memberId;

        public ConversationMemberRequest(string requestUrl, GraphServiceClient client, IEnumerable<Option> options, string userId, string chatId, string memberId) : base(requestUrl, client, options)
        {
            _userId = userId;
            _chatId = chatId;
            _memberId = memberId;
        }

        public Task DeleteAsync() => SendAsync(HttpMethod.Delete, tenant => { tenant.DeleteChatMember(_userId, _chatId, _memberId); return true; });
    }
}
