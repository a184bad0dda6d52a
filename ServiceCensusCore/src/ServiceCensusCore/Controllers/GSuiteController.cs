using System;
using System.Threading.Tasks;
using System.Web.Mvc;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The Google Workspace endpoints (GSuite/...). Each opens the service's census session and hands the request on to
    /// GSuiteClient or its GSessionDispatcher. An action on an integration first opens its Google session: without a
    /// stored token it redirects to Google's authorize page, and the answer is the StandardResponse of the open.
    /// </summary>
    public class GSuiteController : Controller
    {
        /// <summary>Runs the queued device actions of every Google integration (the service asks for it).</summary>
        [HttpGet]
        public bool ExecutePendingActions()
        {
            return WithSession(session => new GSuiteClient(session).ExecutePendingActions(this));
        }

        /// <summary>Opens the Google session of an asset's integration.</summary>
        public ActionResult OpenSession(int id)
        {
            return WithSession(session =>
            {
                ImportRule importRule;
                Asset asset;
                return Answer(new GSuiteClient(session).OpenSession(id, out importRule, out asset, this));
            });
        }

        /// <summary>Opens the Google session of an integration.</summary>
        public Task<ActionResult> Authorize(int id)
        {
            return WithIntegration(id, (gClient, importRule) => { });
        }

        public Task<ActionResult> SyncUsers(int id)
        {
            return WithIntegration(id, (gClient, importRule) => gClient.SyncUsers(importRule));
        }

        public Task<ActionResult> SyncDevices(int id)
        {
            return WithIntegration(id, (gClient, importRule) => gClient.SyncDevices(importRule));
        }

        public Task<ActionResult> UpdateDevicesInGoogle(int id)
        {
            return WithIntegration(id, (gClient, importRule) => gClient.UpdateDevicesInGoogle(importRule));
        }

        /// <summary>Starts the upload of a file of this machine to a Drive folder of the integration's account (outside the request).</summary>
        public Task<ActionResult> UploadFile(int id, string path, string folder)
        {
            return WithIntegration(id, (gClient, importRule) => Task.Run(() => gClient.UploadFile(importRule, path, folder)));
        }

        /// <summary>Logs the first files of the integration's Drive.</summary>
        public Task<ActionResult> DownloadFiles(int id)
        {
            return WithIntegration(id, (gClient, importRule) => gClient.DownloadFiles(importRule));
        }

        /// <summary>Updates a Chrome device in Google from the asset, once its integration's session is open.</summary>
        [HttpPost]
        public async Task<ActionResult> UpdateDevice(AssetRequest request)
        {
            var session = OpenServiceSession();
            try
            {
                var gClient = new GSuiteClient(session);
                var asset = new Asset(session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetRecord(request.ID, false));
                var importRule = ImportRuleCollection.Get(asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource), session);
                StandardResponse response = await gClient.SessionDispatcher.OpenSessionIfNeeded(asset, importRule, this, gClient);
                if (response.Result)
                {
                    response.Result = gClient.UpdateDevice(request);
                }
                return Answer(response);
            }
            finally
            {
                session.CloseSession();
            }
        }

        /// <summary>Google Sign-In posts its ID token (credential) here: a valid one logs its user on to the product.</summary>
        [HttpPost]
        public ActionResult SignIn()
        {
            ExternalLogonInfo logonInfo = GSuiteClient.GetLogonInfo(Request);
            string logonUrl;
            if (new ExternalLogon(Request).SignIn(logonInfo, out logonUrl))
            {
                return Redirect(ExternalLogon.GetDefaultLogonURL(Request) + logonUrl);
            }
            return new HttpStatusCodeResult(403, "Not signed in with Google");
        }

        private async Task<ActionResult> WithIntegration(int id, Action<GSuiteClient, ImportRule> work)
        {
            var session = OpenServiceSession();
            try
            {
                var gClient = new GSuiteClient(session);
                var importRule = ImportRuleCollection.Get(id, session);
                StandardResponse response = await gClient.SessionDispatcher.OpenSession(importRule, this);
                if (response.Result)
                {
                    work(gClient, importRule);
                }
                return Answer(response);
            }
            finally
            {
                session.CloseSession();
            }
        }

        private ActionResult Answer(StandardResponse response)
        {
            return string.IsNullOrEmpty(response.Redirect) ? (ActionResult)Json(response, JsonRequestBehavior.AllowGet) : Redirect(response.Redirect);
        }

        private T WithSession<T>(Func<MqCensusSessionCore, T> work)
        {
            var session = OpenServiceSession();
            try
            {
                return work(session);
            }
            finally
            {
                session.CloseSession();
            }
        }

        private static MqCensusSessionCore OpenServiceSession()
        {
            var session = new MqCensusSessionCore();
            var logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<trusted-session-key>"))
            {
                MqEventLog.LogWarning("GSuite: could not open the service's session as " + logonInfo.User);
            }
            return session;
        }
    }

    /// <summary>Google's return with the authorization code of an integration (AppFlowMetadata.AuthCallback): AuthCallback/IndexAsync/{id}.</summary>
    public class AuthCallbackController : Google.Apis.Auth.OAuth2.Mvc.Controllers.AuthCallbackController
    {
        protected override Google.Apis.Auth.OAuth2.Mvc.FlowMetadata FlowData
        {
            get { return AuthResources.GetFlowData(Convert.ToInt32(RouteData.Values["id"]), "", ""); }
        }
    }
}
