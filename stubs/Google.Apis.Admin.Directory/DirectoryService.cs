// Stands in for the Google Admin SDK Directory v1 client library (NuGet Google.Apis.Admin.Directory.directory_v1,
// not served here): the service, resources and requests that RecordImporter and ServiceCensusCore call, built on
// the served Google.Apis base classes, so each Execute() goes over HTTP and a failure raises GoogleApiException.
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>
    /// The Directory API client. Its base URL is the appSettings key GoogleDirectoryBaseUri
    /// (default https://admin.googleapis.com/), so tries and tests can point it at a local server.
    /// </summary>
    public class DirectoryService : BaseClientService
    {
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Customer = new CustomerResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Groups = new GroupsResource(this);
            Members = new MembersResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name
        {
            get { return "admin"; }
        }

        public override string BaseUri
        {
            get { return ConfigurationManager.AppSettings["GoogleDirectoryBaseUri"] ?? "https://admin.googleapis.com/"; }
        }

        public override string BasePath
        {
            get { return ""; }
        }

        public override IList<string> Features
        {
            get { return new string[0]; }
        }

        public virtual ChromeosdevicesResource Chromeosdevices { get; }
        public virtual CustomerResource Customer { get; }
        public virtual CustomersResource Customers { get; }
        public virtual DomainsResource Domains { get; }
        public virtual GroupsResource Groups { get; }
        public virtual MembersResource Members { get; }
        public virtual OrgunitsResource Orgunits { get; }
        public virtual UsersResource Users { get; }
    }

    /// <summary>
    /// A Directory request: the method, path template and body given by the subclass; its
    /// [RequestParameter] properties are registered as the request's parameters.
    /// </summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _httpMethod;
        private readonly string _methodName;
        private readonly string _restPath;
        private readonly object _body;

        protected DirectoryBaseServiceRequest(IClientService service, string httpMethod, string methodName, string restPath, object body = null) : base(service)
        {
            _httpMethod = httpMethod;
            _methodName = methodName;
            _restPath = "admin/directory/v1/" + restPath;
            _body = body;
            InitParameters();
        }

        public override string HttpMethod
        {
            get { return _httpMethod; }
        }

        public override string MethodName
        {
            get { return _methodName; }
        }

        public override string RestPath
        {
            get { return _restPath; }
        }

        protected override object GetBody()
        {
            return _body;
        }

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                RequestParameterAttribute attribute = Utilities.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attribute != null)
                {
                    bool isPath = attribute.Type == RequestParameterType.Path;
                    RequestParameters.Add(attribute.Name, new Parameter { Name = attribute.Name, IsRequired = isPath, ParameterType = isPath ? "path" : "query" });
                }
            }
        }
    }

    public class ChromeosdevicesResource
    {
        private readonly IClientService _service;

        public ChromeosdevicesResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId)
        {
            return new UpdateRequest(_service, body, customerId, deviceId);
        }

        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);
        }

        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest(_service, body, customerId, resourceId);
        }

        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "GET", "list", "customer/{customerId}/devices/chromeos")
            {
                CustomerId = customerId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)]
            public virtual bool? IncludeChildOrgunits { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("sortOrder", RequestParameterType.Query)]
            public virtual SortOrderEnum? SortOrder { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public enum OrderByEnum
            {
                [StringValue("serialNumber")]
                SerialNumber
            }

            public enum ProjectionEnum
            {
                [StringValue("BASIC")]
                BASIC,
                [StringValue("FULL")]
                FULL
            }

            public enum SortOrderEnum
            {
                [StringValue("ASCENDING")]
                ASCENDING
            }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId) : base(service, "PUT", "update", "customer/{customerId}/devices/chromeos/{deviceId}", body)
            {
                CustomerId = customerId;
                DeviceId = deviceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("deviceId", RequestParameterType.Path)]
            public virtual string DeviceId { get; private set; }
        }

        /// <summary>Answers an empty string on success.</summary>
        public class MoveDevicesToOuRequest : DirectoryBaseServiceRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) : base(service, "POST", "moveDevicesToOu", "customer/{customerId}/devices/chromeos/moveDevicesToOu", body)
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; private set; }
        }

        /// <summary>Answers an empty string on success.</summary>
        public class ActionRequest : DirectoryBaseServiceRequest<string>
        {
            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId) : base(service, "POST", "action", "customer/{customerId}/devices/chromeos/{resourceId}/action", body)
            {
                CustomerId = customerId;
                ResourceId = resourceId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("resourceId", RequestParameterType.Path)]
            public virtual string ResourceId { get; private set; }
        }
    }

    /// <summary>The customer.devices.chromeos resource (IssueCommand).</summary>
    public class CustomerResource
    {
        public CustomerResource(IClientService service)
        {
            Devices = new DevicesResource(service);
        }

        public virtual DevicesResource Devices { get; }

        public class DevicesResource
        {
            public DevicesResource(IClientService service)
            {
                Chromeos = new ChromeosResource(service);
            }

            public virtual ChromeosResource Chromeos { get; }

            public class ChromeosResource
            {
                private readonly IClientService _service;

                public ChromeosResource(IClientService service)
                {
                    _service = service;
                }

                public virtual IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId)
                {
                    return new IssueCommandRequest(_service, body, customerId, deviceId);
                }

                public class IssueCommandRequest : DirectoryBaseServiceRequest<DirectoryChromeosdevicesIssueCommandResponse>
                {
                    public IssueCommandRequest(IClientService service, DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId) : base(service, "POST", "issueCommand", "customer/{customerId}/devices/chromeos/{deviceId}:issueCommand", body)
                    {
                        CustomerId = customerId;
                        DeviceId = deviceId;
                    }

                    [RequestParameter("customerId", RequestParameterType.Path)]
                    public virtual string CustomerId { get; private set; }

                    [RequestParameter("deviceId", RequestParameterType.Path)]
                    public virtual string DeviceId { get; private set; }
                }
            }
        }
    }

    public class CustomersResource
    {
        private readonly IClientService _service;

        public CustomersResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerKey)
        {
            return new GetRequest(_service, customerKey);
        }

        public class GetRequest : DirectoryBaseServiceRequest<Data.Customer>
        {
            public GetRequest(IClientService service, string customerKey) : base(service, "GET", "get", "customers/{customerKey}")
            {
                CustomerKey = customerKey;
            }

            [RequestParameter("customerKey", RequestParameterType.Path)]
            public virtual string CustomerKey { get; private set; }
        }
    }

    public class DomainsResource
    {
        private readonly IClientService _service;

        public DomainsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string customer)
        {
            return new ListRequest(_service, customer);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer) : base(service, "GET", "list", "customer/{customer}/domains")
            {
                Customer = customer;
            }

            [RequestParameter("customer", RequestParameterType.Path)]
            public virtual string Customer { get; private set; }
        }
    }

    public class GroupsResource
    {
        private readonly IClientService _service;

        public GroupsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Data.Groups>
        {
            public ListRequest(IClientService service) : base(service, "GET", "list", "groups")
            {
            }

            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("domain", RequestParameterType.Query)]
            public virtual string Domain { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("userKey", RequestParameterType.Query)]
            public virtual string UserKey { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }
    }

    public class MembersResource
    {
        private readonly IClientService _service;

        public MembersResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string groupKey)
        {
            return new ListRequest(_service, groupKey);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Data.Members>
        {
            public ListRequest(IClientService service, string groupKey) : base(service, "GET", "list", "groups/{groupKey}/members")
            {
                GroupKey = groupKey;
            }

            [RequestParameter("groupKey", RequestParameterType.Path)]
            public virtual string GroupKey { get; private set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }
    }

    public class OrgunitsResource
    {
        private readonly IClientService _service;

        public OrgunitsResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string customerId, string orgUnitPath)
        {
            return new GetRequest(_service, customerId, orgUnitPath);
        }

        public virtual ListRequest List(string customerId)
        {
            return new ListRequest(_service, customerId);
        }

        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service, string customerId, string orgUnitPath) : base(service, "GET", "get", "customer/{customerId}/orgunits/{+orgUnitPath}")
            {
                CustomerId = customerId;
                OrgUnitPath = orgUnitPath;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Path)]
            public virtual string OrgUnitPath { get; private set; }
        }

        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "GET", "list", "customer/{customerId}/orgunits")
            {
                CustomerId = customerId;
            }

            [RequestParameter("customerId", RequestParameterType.Path)]
            public virtual string CustomerId { get; private set; }

            [RequestParameter("orgUnitPath", RequestParameterType.Query)]
            public virtual string OrgUnitPath { get; set; }

            [RequestParameter("type", RequestParameterType.Query)]
            public virtual TypeEnum? Type { get; set; }

            /// <summary>RecordImporter writes ALL and ServiceCensusCore All: both are the value "all".</summary>
            public enum TypeEnum
            {
                [StringValue("all")]
                All,
                [StringValue("all")]
                ALL = All
            }
        }
    }

    public class UsersResource
    {
        private readonly IClientService _service;

        public UsersResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        public virtual UpdateRequest Update(User body, string userKey)
        {
            return new UpdateRequest(_service, body, userKey);
        }

        public class ListRequest : DirectoryBaseServiceRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service, "GET", "list", "users")
            {
            }

            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            [RequestParameter("projection", RequestParameterType.Query)]
            public virtual ProjectionEnum? Projection { get; set; }

            [RequestParameter("query", RequestParameterType.Query)]
            public virtual string Query { get; set; }

            [RequestParameter("viewType", RequestParameterType.Query)]
            public virtual ViewTypeEnum? ViewType { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public enum OrderByEnum
            {
                [StringValue("givenName")]
                GivenName
            }

            public enum ProjectionEnum
            {
                [StringValue("full")]
                Full
            }

            public enum ViewTypeEnum
            {
                [StringValue("admin_view")]
                AdminView
            }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<User>
        {
            public UpdateRequest(IClientService service, User body, string userKey) : base(service, "PUT", "update", "users/{userKey}", body)
            {
                UserKey = userKey;
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; private set; }
        }
    }
}
