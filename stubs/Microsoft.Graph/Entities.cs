// Stands in for the Microsoft Graph 4.x model classes that RecordImporter's Azure import reads; the JSON properties a
// class does not declare are kept in AdditionalData.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }

        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class DirectoryObject : Entity
    {
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string JobTitle { get; set; }
    }

    /// <summary>A device registered in Entra ID (Azure AD).</summary>
    public class Device : DirectoryObject
    {
        public string DeviceId { get; set; }
        public string DisplayName { get; set; }
        public string OperatingSystem { get; set; }
        public string Model { get; set; }
    }

    /// <summary>A device managed by Intune; UserPrincipalName is its primary user.</summary>
    public class ManagedDevice : Entity
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string OperatingSystem { get; set; }
        public string Model { get; set; }
        public string UserPrincipalName { get; set; }
    }
}
