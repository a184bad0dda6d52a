/*
 * Keeps one Google Admin Directory service per integration ID, opened through the OAuth
 * authorization-code flow that the import rule's client ID and secret configure. OpenSession runs
 * inside an MVC request; when no usable token is stored, it returns Google's consent URL for the
 * browser. OpenSessionNonInteractive uses a fixed page URL instead and simply reports failure in
 * that case. A successful open registers the service in the shared dictionary and then loads the
 * organization through a GoogleConnector. Get, Exists and OpenSessionIfNeeded read that
 * dictionary, so a service is found only after an open on the same dispatcher instance.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Services;

using Google.Apis.Admin.Directory.directory_v1;
using GSuiteAPI;
using MqCenCore;
using RecordImporter;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore
{
    public partial class GSessionDispatcher
    {
        /// <summary>
        /// Passed to every DirectoryService as its application name.
        /// </summary>
        private const string ApplicationName = "BRAVOVIO";
        /// <summary>
        /// Maps an integration (import rule) ID to its opened service. Entries are added only after
        /// authorization yields a credential, and nothing here removes them.
        /// </summary>
        private Dictionary<int, DirectoryService> _GoogleDirServices;
        
        public GSessionDispatcher(MqCensusSessionCore session)
        {
            _GoogleDirServices = new Dictionary<int, DirectoryService>();
            _session = session;
        }

        /// <summary>
        /// Result stays false unless a credential is obtained. On failure, Redirect is either the
        /// not-enabled page or Google's authorization URL. On success Redirect is empty, the tokens
        /// are saved to the rule's record and the service is registered.
        /// </summary>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
        {
            // These defaults are the answer for a null or disabled rule and for any caught
            // exception.
            StandardResponse response = new StandardResponse() { Result = false , Redirect="/connect/GSuite/NotEnabled.htm" };
            try
            {
                if (importRule != null && importRule.Enabled)
                {
                    // Flow data is looked up by rule ID together with the rule's client ID and
                    // secret.
                    AppFlowMetadata flowData = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey);
                    importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID, MqEventLog.EventLogLevel.Information);


                    VZAuthorizationCodeWebApp codeWebApp = new VZAuthorizationCodeWebApp(controller, flowData);
                    importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID, MqEventLog.EventLogLevel.Information);
                    // AuthResult carries either a Credential, from a stored or refreshed token, or
                    // a RedirectUri when the user still has to consent.
                    AuthorizationCodeWebApp.AuthResult result = await codeWebApp.AuthorizeAsync(CancellationToken.None);

                    if (result.Credential != null)
                    {
                        importRule.Logger.LogInformation("Google Directory Service was opened successfully "
                        + "with a token issued on:"
                        + result.Credential.Token.IssuedUtc + "\n   for user:" + result.Credential.UserId, MqEventLog.EventLogLevel.Information);

                        // Using the credential as the HTTP client initializer makes every
                        // Directory request carry its access token.
                        DirectoryService directoryService = new DirectoryService(new BaseClientService.Initializer
                        {
                            HttpClientInitializer = result.Credential,
                            ApplicationName = ApplicationName
                        });

                        Oauth2 oauth = new Oauth2();
                        // Persists both the access token and the refresh token against the rule's
                        // record before the response is marked successful.
                        oauth.SaveToken(result.Credential.Token.AccessToken, result.Credential.Token.RefreshToken, importRule.DtsRecord);
                        response.Result = true;
                        response.Redirect = "";
                        _GoogleDirServices.Add(importRule.ID, directoryService);

                        OnAfterOpenSession(directoryService, importRule);
                    }
                    else
                    {
                        string msg = "No token found. Could not authenticate with Google. Redirecting to:\n" + result.RedirectUri + "\nIntegration: " + importRule.ID;
                        importRule.Logger.LogInformation(msg);
                        MqEventLog.LogWarning(msg);
                        // The caller is expected to send the browser to this Google URL; Result
                        // stays false.
                        response.Redirect = result.RedirectUri;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.");
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Follows the same steps as OpenSession, but with no controller and without saving the
        /// tokens. The page URL takes the place of the request when the auth app is built. Returns
        /// true only when a credential was obtained and the service registered.
        /// </summary>
        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient gClient, System.Uri urlPageToAuthorize)
        {
            bool result = false;
            try
            {
                if (importRule!=null && importRule.Enabled) {

                    AppFlowMetadata flowData = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey);
                    importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID, MqEventLog.EventLogLevel.Information);

                    VZAuthorizationCodeWebApp codeWebApp = new VZAuthorizationCodeWebApp(urlPageToAuthorize, flowData);

                    importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID, MqEventLog.EventLogLevel.Information);
                    AuthorizationCodeWebApp.AuthResult response = await codeWebApp.AuthorizeAsync(CancellationToken.None);

                    if (response.Credential != null)
                    {
                        importRule.Logger.LogInformation("Google Directory Service was opened successfully "
                        + "with a token issued on:"
                        + response.Credential.Token.IssuedUtc + "\n   for user:" + response.Credential.UserId, MqEventLog.EventLogLevel.Information);
                        DirectoryService directoryService = new DirectoryService(new BaseClientService.Initializer
                        {
                            HttpClientInitializer = response.Credential,
                            ApplicationName = ApplicationName
                        });
                        result = true;
                        _GoogleDirServices.Add(importRule.ID, directoryService);

                        OnAfterOpenSession(directoryService, importRule);
                    }
                    else
                    {
                        // No browser is available on this path, so the run only logs and returns
                        // false until an interactive OpenSession succeeds.
                        string msg = "No token found. Could not authenticate with Google. An interactive logon is needed.\nIntegration: " + importRule.ID;
                        importRule.Logger.LogInformation(msg);
                        MqEventLog.LogWarning(msg);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.");
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns null, with a logged warning, when no session was opened for the ID. A caller
        /// that chains a call on the result then fails with a null reference.
        /// </summary>
        public DirectoryService Get(int integrationID)
        {
            DirectoryService ds = null;
            if (!_GoogleDirServices.ContainsKey(integrationID))
            {
                MqEventLog.LogWarning("No Google session opened found for integrationID: "
                    + integrationID);
            }
            else
            {
                ds = _GoogleDirServices[integrationID];
            }
            
            return ds;
        }
        /// <summary>
        /// Maps an asset to its integration through the IntegrationSource field of its record in
        /// the Assets project. Returns null for an ID of 0 or less, for a missing record, or for an
        /// integration with no open session.
        /// </summary>
        public DirectoryService Get(AssetBase asset)
        {
            DirectoryService ds = null;
            int id = asset.ID;
            if (id > 0)
            {
                DtsRecord assetRec =  _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(id, false);
                if (assetRec!=null) {
                    int integrationID = assetRec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    ds = Get(integrationID);
                }
            }

            return ds;
        }
        public bool Exists(int integrationID)
        {
            return _GoogleDirServices.ContainsKey(integrationID);
        }
        /// <summary>
        /// Takes the integration ID from the asset's own record, while OpenSession registers under
        /// importRule.ID. The two must name the same integration, or the check never matches. When
        /// a session is already open, it returns success without contacting Google.
        /// </summary>
        public async Task<StandardResponse> OpenSessionIfNeeded(Asset asset, ImportRule importRule, Controller controller, GSuiteClient gClient)
        {
            StandardResponse response = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            int integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
            if (!Exists(integrationID))
            {
                response = await OpenSession(importRule, controller);
            }else
            {
                response.Result = true;
                response.Redirect = "";
            }
            return response;
        }

        /// <summary>
        /// Runs after each successful open, with the new service, to load the organization for the
        /// rule.
        /// </summary>
        private void OnAfterOpenSession(DirectoryService directoryService, ImportRule importRule)
        {
            GoogleConnector importer = new GoogleConnector(importRule, directoryService);
            importer.LoadOrganization();
        }

    }

}
