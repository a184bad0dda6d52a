// Stands in for Google.Apis.Auth.Mvc's AuthorizationCodeMvcApp (NuGet Google.Apis.Auth.Mvc, not served here): the
// served AuthorizationCodeWebApp (Google.Apis.Auth 1.78) set up from an MVC controller's request and a FlowMetadata.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    /// <summary>
    /// Loads (and refreshes) the stored token of the flow's user; without one, the result carries the authorize URL,
    /// whose redirect URI is this site's callback and whose state brings the browser back to the current page.
    /// </summary>
    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        private readonly Controller _controller;
        private readonly FlowMetadata _flowData;

        public AuthorizationCodeMvcApp(Controller controller, FlowMetadata flowData)
            : base(flowData.Flow, new Uri(controller.Request.Url.GetLeftPart(UriPartial.Authority) + flowData.AuthCallback).ToString(), controller.Request.Url.ToString())
        {
            _controller = controller;
            _flowData = flowData;
        }

        public Controller Controller
        {
            get { return _controller; }
        }

        public FlowMetadata FlowData
        {
            get { return _flowData; }
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return base.AuthorizeAsync(FlowData.GetUserId(Controller), taskCancellationToken);
        }
    }
}
