/*
 * Settings for Microsoft Azure sign-in; RedirectUriToken can be set only within its own assembly.
 */
namespace ServiceCensusCore
{
    public class MSAzureAuthInfo
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string RedirectUri { get; set; }
        public string SecretId { get; set; }
        public string RedirectUriToken { get; internal set; }
    }
}
