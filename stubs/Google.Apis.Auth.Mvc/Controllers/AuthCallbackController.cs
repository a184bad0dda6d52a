// Stands in for Google.Apis.Auth.Mvc's AuthCallbackController (NuGet Google.Apis.Auth.Mvc, not served here): the
// action Google's authorize page returns to, exchanging the code through the served Google.Apis.Auth 1.78 flow.
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;

namespace Google.Apis.Auth.OAuth2.Mvc.Controllers
{
    /// <summary>An application derives from it and names its FlowMetadata.</summary>
    public abstract class AuthCallbackController : Controller
    {
        protected abstract FlowMetadata FlowData { get; }

        protected IAuthorizationCodeFlow Flow
        {
            get { return FlowData.Flow; }
        }

        protected string UserId
        {
            get { return FlowData.GetUserId(this); }
        }

        /// <summary>
        /// Takes code, state and error from the request: with no code, hands the error to OnTokenError; otherwise
        /// exchanges the code at the flow's token endpoint (the flow stores the token in its data store) and
        /// redirects to the page that the state names.
        /// </summary>
        public virtual async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            if (string.IsNullOrEmpty(authorizationCode.Code))
            {
                return OnTokenError(new TokenErrorResponse(authorizationCode));
            }
            string returnUrl = Request.Url.ToString();
            returnUrl = returnUrl.Substring(0, returnUrl.IndexOf("?"));
            await Flow.ExchangeCodeForTokenAsync(UserId, authorizationCode.Code, returnUrl, taskCancellationToken);
            string oauthState = await AuthWebUtility.ExtracRedirectFromState(Flow.DataStore, UserId, authorizationCode.State);
            return new RedirectResult(oauthState);
        }

        /// <summary>Raises the error Google sent back (e.g. access_denied).</summary>
        protected virtual ActionResult OnTokenError(TokenErrorResponse errorResponse)
        {
            throw new TokenResponseException(errorResponse);
        }
    }
}
