// Stands in for the Microsoft Graph 4.x client library (NuGet Microsoft.Graph 4.x with Microsoft.Graph.Core, which cannot
// be restored here): the request builders that RecordImporter's Azure import calls (groups with Filter, a group's
// members, Intune managed devices, devices). Each GetAsync is a real HTTP GET under the client's base URL with the
// header its authentication provider sets; the answer is read with Newtonsoft.Json, a page's NextPageRequest follows
// @odata.nextLink, and an error answer raises ServiceException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Authenticates each request with the delegate it is given (which sets the bearer token).</summary>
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

    /// <summary>The Graph client: its base URL is the service root, such as https://graph.microsoft.com/v1.0.</summary>
    public class GraphServiceClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; private set; }
        public IAuthenticationProvider AuthenticationProvider { get; private set; }

        public GroupsCollectionRequestBuilder Groups
        {
            get { return new GroupsCollectionRequestBuilder(BaseUrl + "/groups", this); }
        }

        public CollectionRequestBuilder<Device> Devices
        {
            get { return new CollectionRequestBuilder<Device>(BaseUrl + "/devices", this); }
        }

        public DeviceManagementRequestBuilder DeviceManagement
        {
            get { return new DeviceManagementRequestBuilder(BaseUrl + "/deviceManagement", this); }
        }

        /// <summary>GETs the URL; the answer's JSON, or ServiceException with Graph's error.</summary>
        internal async Task<JObject> GetAsync(string url)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        JToken error = body.TrimStart().StartsWith("{") ? JObject.Parse(body)["error"] : null;
                        throw new ServiceException(new Error { Code = (string)error?["code"] ?? response.StatusCode.ToString(), Message = (string)error?["message"] ?? body }, response.StatusCode);
                    }
                    return JObject.Parse(body);
                }
            }
        }
    }

    public class CollectionRequestBuilder<T> where T : Entity
    {
        protected readonly string Url;
        protected readonly GraphServiceClient Client;

        public CollectionRequestBuilder(string url, GraphServiceClient client)
        {
            Url = url;
            Client = client;
        }

        public CollectionRequest<T> Request()
        {
            return new CollectionRequest<T>(Url, Client);
        }
    }

    public class GroupsCollectionRequestBuilder : CollectionRequestBuilder<Group>
    {
        public GroupsCollectionRequestBuilder(string url, GraphServiceClient client) : base(url, client)
        {
        }

        public GroupRequestBuilder this[string id]
        {
            get { return new GroupRequestBuilder(Url + "/" + Uri.EscapeDataString(id), Client); }
        }
    }

    public class GroupRequestBuilder
    {
        private readonly string _url;
        private readonly GraphServiceClient _client;

        public GroupRequestBuilder(string url, GraphServiceClient client)
        {
            _url = url;
            _client = client;
        }

        public CollectionRequestBuilder<DirectoryObject> Members
        {
            get { return new CollectionRequestBuilder<DirectoryObject>(_url + "/members", _client); }
        }
    }

    public class DeviceManagementRequestBuilder
    {
        private readonly string _url;
        private readonly GraphServiceClient _client;

        public DeviceManagementRequestBuilder(string url, GraphServiceClient client)
        {
            _url = url;
            _client = client;
        }

        public CollectionRequestBuilder<ManagedDevice> ManagedDevices
        {
            get { return new CollectionRequestBuilder<ManagedDevice>(_url + "/managedDevices", _client); }
        }
    }

    /// <summary>A GET of a collection; its items are read as the type their @odata.type names, when it is a T.</summary>
    public class CollectionRequest<T> where T : Entity
    {
        private readonly GraphServiceClient _client;
        private string _url;

        public CollectionRequest(string url, GraphServiceClient client)
        {
            _url = url;
            _client = client;
        }

        public CollectionRequest<T> Filter(string value)
        {
            _url += (_url.Contains("?") ? "&" : "?") + "$filter=" + Uri.EscapeDataString(value);
            return this;
        }

        public async Task<CollectionPage<T>> GetAsync()
        {
            JObject answer = await _client.GetAsync(_url).ConfigureAwait(false);
            var page = new CollectionPage<T>();
            foreach (JObject item in answer["value"] ?? new JArray())
            {
                string odataType = ((string)item["@odata.type"] ?? "").Replace("#microsoft.graph.", "");
                Type type = typeof(T).Assembly.GetType("Microsoft.Graph." + odataType, false, true);
                page.Add((T)item.ToObject(type != null && typeof(T).IsAssignableFrom(type) ? type : typeof(T)));
            }
            string nextLink = (string)answer["@odata.nextLink"];
            page.NextPageRequest = nextLink == null ? null : new CollectionRequest<T>(nextLink, _client);
            return page;
        }
    }

    /// <summary>One page of a collection; NextPageRequest is null on the last one.</summary>
    public class CollectionPage<T> : List<T> where T : Entity
    {
        public IList<T> CurrentPage
        {
            get { return this; }
        }

        public CollectionRequest<T> NextPageRequest { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, HttpStatusCode statusCode) : base("Code: " + error.Code + "\nMessage: " + error.Message)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
    }
}
