using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using GSuiteAPI;

namespace ServiceCensusCore
{
    /// <summary>The OAuth flow of each Google integration, made once and kept for the process.</summary>
    public static class AuthResources
    {
        /// <summary>The flows by integration ID; null until the first one is made.</summary>
        public static Dictionary<int, AppFlowMetadata> GoogleAppFlowMetadataList { get; private set; }

        /// <summary>The integration's flow; a new one when there is none yet or when it is asked for with another client ID.</summary>
        public static AppFlowMetadata GetFlowData(int integrationID, string clientID, string clientSecret)
        {
            lock (typeof(AuthResources))
            {
                GoogleAppFlowMetadataList = GoogleAppFlowMetadataList ?? new Dictionary<int, AppFlowMetadata>();
                AppFlowMetadata flow;
                if (!GoogleAppFlowMetadataList.TryGetValue(integrationID, out flow) || (!string.IsNullOrEmpty(clientID) && flow.ClientID != clientID))
                {
                    flow = new AppFlowMetadata(integrationID, clientID, clientSecret);
                    GoogleAppFlowMetadataList[integrationID] = flow;
                }
                return flow;
            }
        }

        public static void ClearFlowData(int integrationID)
        {
            lock (typeof(AuthResources))
            {
                GoogleAppFlowMetadataList?.Remove(integrationID);
            }
        }
    }

    /// <summary>
    /// The OAuth flow of a Google integration: its client, the scopes the Google calls need, offline access, and its
    /// token kept through GSuiteDataStore in the integration record. Google returns to AuthCallback with the code.
    /// </summary>
    public class AppFlowMetadata : FlowMetadata
    {
        private static readonly string[] Scopes =
        {
            "https://www.googleapis.com/auth/admin.directory.user", "https://www.googleapis.com/auth/admin.directory.group.readonly",
            "https://www.googleapis.com/auth/admin.directory.orgunit", "https://www.googleapis.com/auth/admin.directory.device.chromeos",
            "https://www.googleapis.com/auth/admin.directory.customer.readonly", "https://www.googleapis.com/auth/admin.directory.domain.readonly",
            "https://www.googleapis.com/auth/drive"
        };
        private readonly IAuthorizationCodeFlow _flow;

        public AppFlowMetadata(int integrationID, string clientID, string clientSecret)
        {
            IntegrationID = integrationID;
            ClientID = clientID;
            _flow = new GoogleOfflineAuthCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = clientSecret },
                Scopes = Scopes,
                DataStore = new GSuiteDataStore(integrationID)
            });
        }

        public int IntegrationID { get; private set; }
        public string ClientID { get; private set; }

        public override IAuthorizationCodeFlow Flow
        {
            get { return _flow; }
        }

        /// <summary>The integration's callback (AuthCallbackController) under the web app's /connect/.</summary>
        public override string AuthCallback
        {
            get { return "/connect/AuthCallback/IndexAsync/" + IntegrationID; }
        }

        /// <summary>The integration's token is the one of its record, whoever asks.</summary>
        public override string GetUserId(Controller controller)
        {
            return "integration-" + IntegrationID;
        }
    }

    /// <summary>
    /// Opens an integration's credential as AuthorizationCodeMvcApp does: the stored token, or Google's authorize URL
    /// that comes back to the flow's AuthCallback on this site and then to the page asked for (a controller's request,
    /// or a page given when there is no request).
    /// </summary>
    public class VZAuthorizationCodeWebApp : AuthorizationCodeWebApp
    {
        private readonly AppFlowMetadata _flowData;

        public VZAuthorizationCodeWebApp(Controller controller, AppFlowMetadata flowData) : this(controller.Request.Url, flowData)
        {
        }

        public VZAuthorizationCodeWebApp(Uri pageToAuthorize, AppFlowMetadata flowData)
            : base(flowData.Flow, new Uri(pageToAuthorize.GetLeftPart(UriPartial.Authority) + flowData.AuthCallback).ToString(), pageToAuthorize.ToString())
        {
            _flowData = flowData;
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken)
        {
            return AuthorizeAsync(_flowData.GetUserId(null), taskCancellationToken);
        }
    }
}
