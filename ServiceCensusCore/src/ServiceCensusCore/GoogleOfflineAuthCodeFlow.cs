/*
 * A Google authorization-code flow whose consent URL asks for offline access, so Google issues a
 * refresh token.
 */
using MqUtilsNET;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;

namespace ServiceCensusCore
{
    /// <remarks>
    /// Requests offline access so that a refresh token is obtained.
    /// </remarks>
    public class GoogleOfflineAuthCodeFlow : GoogleAuthorizationCodeFlow
    {
        public GoogleOfflineAuthCodeFlow(GoogleAuthorizationCodeFlow.Initializer initializer)
          : base(initializer)
        {
        }

        /// <summary>
        /// Prompt=consent makes Google show the consent screen every time, so a refresh token comes
        /// back on each grant and not only the first. Scopes are joined with spaces.
        /// </summary>
        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
        {
                return new GoogleAuthorizationCodeRequestUrl(new System.Uri(AuthorizationServerUrl))
               {
               ClientId = ClientSecrets.ClientId,
               Scope = string.Join(" ", Scopes),
               RedirectUri = redirectUri,
               AccessType = "offline",
               Prompt="consent"
               };
        }
    }


}
