// Stands in for the Google Drive v3 client library's JSON data classes (namespace Google.Apis.Drive.v3.Data):
// the members ServiceCensusCore reads or sets, under the API's JSON names.
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }
}
