using VNDBUtils;

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            /// <summary>An MS-Graph rule's app-only token, stored by the web app's MSAuth/SetupAuthentication.</summary>
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(130, "Configuration");
            /// <summary>When the stored token expires.</summary>
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(131, "ExpirationDate");

            /// <summary>The values of an MS-Graph rule's EntitiesToSynchronize choices.</summary>
            public enum SyncEntities
            {
                Computers = 1,
                Users = 8,
                EntraComputers = 99
            }
        }
    }
}
