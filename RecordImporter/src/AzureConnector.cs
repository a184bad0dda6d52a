using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// The Microsoft Graph connection of an MS-Graph import rule: a client of the rule's ServiceURL (Graph's v1.0 root
    /// when it names none) that sends, as its bearer token, the app-only token that the web app's
    /// MSAuth/SetupAuthentication stored in the rule's Configuration field, until its ExpirationDate (UTC, as it is stored).
    /// </summary>
    public class AzureConnector
    {
        public const string GRAPH_URL = "https://graph.microsoft.com/v1.0";
        private const int TIMEOUT_MINUTES = 10;
        private readonly ImportRule _importRule;

        public AzureConnector(ImportRule importRule)
        {
            _importRule = importRule;
        }

        /// <summary>
        /// A client with the stored token; without one (none stored, or expired) the client sends none, so Graph
        /// answers 401, and the rule's log says why.
        /// </summary>
        public GraphServiceClient GetGraphClient()
        {
            string token = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Configuration);
            DateTime expires = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate);
            if (token == "" || expires <= DateTime.UtcNow)
            {
                _importRule.Logger.LogInformation("The rule has no valid Microsoft Graph token (" + (token == "" ? "none is stored" : "it expired " + expires) + "); MSAuth/SetupAuthentication gets a new one.", MqEventLog.EventLogLevel.Minor);
                token = "";
            }
            string serviceUrl = string.IsNullOrEmpty(_importRule.ServiceURL) ? GRAPH_URL : _importRule.ServiceURL;
            return new GraphServiceClient(serviceUrl, new DelegateAuthenticationProvider(request =>
            {
                if (token != "")
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                return Task.FromResult(0);
            }));
        }

        /// <summary>Waits for a Graph task; false, with the reason in the rule's log, when it failed or did not end in time.</summary>
        public bool WaitForTask(Task task)
        {
            try
            {
                if (task.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES)))
                {
                    return true;
                }
                _importRule.Logger.LogInformation("Microsoft Graph did not answer within " + TIMEOUT_MINUTES + " minutes.", MqEventLog.EventLogLevel.Minor);
            }
            catch (AggregateException ex)
            {
                _importRule.Logger.LogInformation("The Microsoft Graph request failed: " + ex.GetBaseException().Message, MqEventLog.EventLogLevel.Minor);
            }
            return false;
        }
    }
}
