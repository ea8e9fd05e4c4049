// Stand-in for the Microsoft Graph 4.x client: collection pages. A page holds at most the tenant's
// PageSize items; NextPageRequest reads the next one, and the last page carries the delta link, if any.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
        IDictionary<string, object> AdditionalData { get; set; }
    }

    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
        public CollectionPage() { }

        public CollectionPage(IEnumerable<T> items) : base(items) { }

        public IList<T> CurrentPage => this;

        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class PagedCollectionPage<T> : CollectionPage<T>
    {
        public PagedCollectionPage(IEnumerable<T> items) : base(items) { }

        /// <summary>Null on the last page.</summary>
        public PagedCollectionRequest<T> NextPageRequest { get; internal set; }

        /// <summary>Splits <paramref name="items"/> into pages; <paramref name="lastPageData"/> goes on the last one.</summary>
        internal static PagedCollectionPage<T> Of(IList<T> items, int pageSize, int offset, string nextLink, IDictionary<string, object> lastPageData)
        {
            pageSize = Math.Max(1, pageSize);
            var page = new PagedCollectionPage<T>(items.Skip(offset).Take(pageSize));
            if (offset + pageSize < items.Count)
            {
                page.AdditionalData["@odata.nextLink"] = nextLink + (nextLink.Contains("?") ? "&" : "?") + "$skiptoken=" + (offset + pageSize);
                // Here the $skiptoken is simply the next offset, and NextPageRequest re-slices the
                // same list in memory; Graph's next link carries Graph's own token and is fetched
                // over HTTP.
                page.NextPageRequest = new PagedCollectionRequest<T>(() => Of(items, pageSize, offset + pageSize, nextLink, lastPageData));
            }
            else if (lastPageData != null)
            {
                foreach (var pair in lastPageData) page.AdditionalData[pair.Key] = pair.Value;
            }
            return page;
        }
    }

    public class PagedCollectionRequest<T>
    {
        private readonly Func<PagedCollectionPage<T>> _next;

        internal PagedCollectionRequest(Func<PagedCollectionPage<T>> next)
        {
            _next = next;
        }

        public Task<PagedCollectionPage<T>> GetAsync()
        {
            // Builds the page at once and returns a completed task; nothing is sent.
            return Task.FromResult(_next());
        }
    }

    public interface IChatMembersCollectionPage : ICollectionPage<ConversationMember> { }

    public class ChatMembersCollectionPage : CollectionPage<ConversationMember>, IChatMembersCollectionPage
    {
        public ChatMembersCollectionPage() { }
        public ChatMembersCollectionPage(IEnumerable<ConversationMember> items) : base(items) { }
    }

    public interface IUserOnlineMeetingsCollectionPage : ICollectionPage<OnlineMeeting> { }

    public class UserOnlineMeetingsCollectionPage : CollectionPage<OnlineMeeting>, IUserOnlineMeetingsCollectionPage
    {
        public UserOnlineMeetingsCollectionPage(IEnumerable<OnlineMeeting> items) : base(items) { }
    }

    public interface IMeetingAttendanceReportsCollectionPage : ICollectionPage<MeetingAttendanceReport> { }

    public class MeetingAttendanceReportsCollectionPage : CollectionPage<MeetingAttendanceReport>, IMeetingAttendanceReportsCollectionPage
    {
        public MeetingAttendanceReportsCollectionPage(IEnumerable<MeetingAttendanceReport> items) : base(items) { }
    }

    public interface IMeetingAttendanceReportAttendanceRecordsCollectionPage : ICollectionPage<AttendanceRecord> { }

    public class MeetingAttendanceReportAttendanceRecordsCollectionPage : CollectionPage<AttendanceRecord>, IMeetingAttendanceReportAttendanceRecordsCollectionPage
    {
        public MeetingAttendanceReportAttendanceRecordsCollectionPage(IEnumerable<AttendanceRecord> items) : base(items) { }
    }
}
