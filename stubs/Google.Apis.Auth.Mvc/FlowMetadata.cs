// Stands in for Google.Apis.Auth.Mvc's FlowMetadata (NuGet Google.Apis.Auth.Mvc, not served here): what an MVC
// application tells the OAuth2 code flow, which ServiceCensusCore's AppFlowMetadata derives from.
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    /// <summary>The authorization code flow, the user it stores tokens for, and the path Google returns to.</summary>
    public abstract class FlowMetadata
    {
        /// <summary>The path of the callback action on this site; the redirect URI is the request's authority plus this path.</summary>
        public virtual string AuthCallback
        {
            get { return @"/AuthCallback/IndexAsync"; }
        }

        public abstract IAuthorizationCodeFlow Flow { get; }

        /// <summary>The key under which the flow's data store keeps the user's token.</summary>
        public abstract string GetUserId(Controller controller);
    }
}
