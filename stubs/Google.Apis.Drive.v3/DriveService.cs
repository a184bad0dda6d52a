// Stands in for the Google Drive v3 client library (NuGet Google.Apis.Drive.v3, not served here): the service,
// the files resource, its resumable upload and its list request that ServiceCensusCore calls, built on the served
// Google.Apis base classes, so each call goes over HTTP and a failure raises GoogleApiException.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    /// <summary>
    /// The Drive API client. Its base URL is the appSettings key GoogleDriveBaseUri
    /// (default https://www.googleapis.com/), so tries and tests can point it at a local server.
    /// </summary>
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public override string Name
        {
            get { return "drive"; }
        }

        public override string BaseUri
        {
            get { return ConfigurationManager.AppSettings["GoogleDriveBaseUri"] ?? "https://www.googleapis.com/"; }
        }

        public override string BasePath
        {
            get { return ""; }
        }

        public override IList<string> Features
        {
            get { return new string[0]; }
        }

        public virtual FilesResource Files { get; }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>A resumable upload of the stream as a new file described by body.</summary>
        public virtual CreateMediaUpload Create(File body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(_service, body, stream, contentType);
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        /// <summary>
        /// POST upload/drive/v3/files?uploadType=resumable with the metadata, then the content to the session URI
        /// the server answers; ResponseBody is the new file.
        /// </summary>
        public class CreateMediaUpload : ResumableUpload<File, File>
        {
            public CreateMediaUpload(IClientService service, File body, Stream stream, string contentType) : base(service, "upload/drive/v3/files", "POST", stream, contentType)
            {
                Body = body;
            }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }

        public class ListRequest : ClientServiceRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }

            public override string HttpMethod
            {
                get { return "GET"; }
            }

            public override string MethodName
            {
                get { return "list"; }
            }

            public override string RestPath
            {
                get { return "drive/v3/files"; }
            }

            protected override void InitParameters()
            {
                base.InitParameters();
                foreach (PropertyInfo property in GetType().GetProperties())
                {
                    RequestParameterAttribute attribute = Utilities.GetCustomAttribute<RequestParameterAttribute>(property);
                    if (attribute != null)
                    {
                        RequestParameters.Add(attribute.Name, new Parameter { Name = attribute.Name, IsRequired = false, ParameterType = "query" });
                    }
                }
            }
        }
    }
}
