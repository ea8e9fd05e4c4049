// Stand-in for the Microsoft Graph 4.x client: the client, its authentication and HTTP providers.
// Requests go to the InMemoryTenant served at the client's base URL; no token is checked.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class GraphServiceClient
    {
        public const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0";

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
            : this(DefaultBaseUrl, authenticationProvider, httpProvider)
        {
        }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
        {
            BaseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider();
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public IHttpProvider HttpProvider { get; }

        public GraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(BaseUrl + "/users", this);
        public GraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(BaseUrl + "/groups", this);
        public ChatsCollectionRequestBuilder Chats => new ChatsCollectionRequestBuilder(BaseUrl + "/chats", this, null);
        public GraphServiceApplicationsCollectionRequestBuilder Applications => new GraphServiceApplicationsCollectionRequestBuilder(BaseUrl + "/applications", this);
    }

    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly AuthenticateRequestAsyncDelegate _authenticate;

        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticate)
        {
            _authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return _authenticate(request);
        }
    }

    public interface IHttpProvider : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// Answers raw requests from the tenant served at the request's URL: GET, PATCH and DELETE of
    /// users/{id}/onlineMeetings/{id}, with Graph's JSON bodies and error answers.
    /// </summary>
    public class HttpProvider : IHttpProvider
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            try
            {
                var tenant = InMemoryTenant.At(request.RequestUri.GetLeftPart(UriPartial.Path));
                var path = request.RequestUri.GetLeftPart(UriPartial.Path).Substring(tenant.BaseUrl.Length).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                if (path.Length != 4 || !path[0].Equals("users", StringComparison.OrdinalIgnoreCase) || !path[2].Equals("onlineMeetings", StringComparison.OrdinalIgnoreCase))
                {
                    throw ServiceException.NotFound($"Resource '{request.RequestUri.AbsolutePath}'");
                }
                OnlineMeeting meeting;
                switch (request.Method.Method.ToUpperInvariant())
                {
                    case "GET":
                        meeting = tenant.GetMeeting(path[1], path[3]);
                        break;
                    case "PATCH":
                        var body = await request.Content.ReadAsStringAsync();
                        meeting = tenant.UpdateMeeting(path[1], path[3], JsonSerializer.Deserialize<OnlineMeeting>(body, Json));
                        break;
                    case "DELETE":
                        tenant.DeleteMeeting(path[1], path[3]);
                        return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new StringContent(string.Empty), RequestMessage = request };
                    default:
                        throw new ServiceException(new Error { Code = "MethodNotAllowed", Message = $"{request.Method} is not allowed here." }, HttpStatusCode.MethodNotAllowed);
                }
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(meeting, Json), Encoding.UTF8, "application/json"),
                    RequestMessage = request
                };
            }
            catch (ServiceException e)
            {
                // Failures come back as a response carrying Graph's error body, whereas the Graph
                // client's HttpProvider throws a ServiceException on an unsuccessful status; a
                // status left at 0 becomes 503 here.
                var status = e.StatusCode == 0 ? HttpStatusCode.ServiceUnavailable : e.StatusCode;
                var body = JsonSerializer.Serialize(new { error = new { code = e.Error?.Code, message = e.Error?.Message } });
                return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json"), RequestMessage = request };
            }
        }

        /// <summary>
        /// Does nothing here; the Graph client's HttpProvider disposes its HttpClient.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
