/*
 * Runs OneRoster user imports. It loads the OneRoster user import rules, keeps those that are due,
 * and for each rule gets an OAuth token and hands it with the rule to a OneRosterImporter. The
 * token request and the import are each waited on synchronously with the same limit. A rule's
 * last-run data is recorded only when its import finishes in time. Errors are logged and not
 * passed to callers.
 */
#region

using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
#endregion

namespace RecordImporter
{
    public class OneRosterConnector
    {
        /// <summary>
        /// Milliseconds, as passed to Task.Wait: 43,200,000 ms is 12 hours, applied separately to
        /// the token wait and to the import wait of each rule.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_OR = 43200000;

        public OneRosterConnector() { }

        /// <summary>
        /// Declared async void with no await, so it runs synchronously on the caller's thread and
        /// returns no task to await; every exception ends in the catch below.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation(@"Start");
                var rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.OneRoster,session);
                if (rules != null)
                {
                    // The "no import rules" message below is logged only when Load returns null;
                    // an empty list after this filter ends without that message.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("Executing # rules: " + rules.Count);

                        session.Projects.GetUsersProject(); 
                        foreach (var importRule in rules)
                        {
                            MqEventLog.LogInformation("Executing rule #: " + importRule.ID);

                            var rule = new UserImportRule(session, importRule);
                            var tokenTask = GetAuthenticationToken(importRule);
                            // If the token task overruns the limit, the rule is skipped with no
                            // log entry and no last-run update.
                            if (tokenTask.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                            {
                                var token = tokenTask.Result;
                                // Logs only whether a token arrived; GetAuthenticationToken
                                // returns an empty string on failure, and the import still
                                // proceeds with it.
                                MqEventLog.LogInformation("authToken received=" + !string.IsNullOrEmpty(token));

                                var impImporter = new OneRosterImporter(rule, session, token);
                                if (impImporter.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_OR))
                                {
                                    MqEventLog.LogInformation("Finished getting Users");
                                    importRule.SetLastRunData(1);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("OneRosterConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation(
                        "OneRosterConnector.ImportUsers: there are no import rules to execute",
                        MqEventLog.EventLogLevel.NoLogging);
                }
                MqEventLog.LogInformation(@"End");

            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
        }

        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                string strResponse = "";
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;

                MqEventLog.LogInformation("strURL=" + strURL +
                    "; strClientID=" + strClientID);
                // Basic credential is the Base64 of the UTF-8 text "ClientID:SecretKey", sent with
                // a client_credentials grant in a form-urlencoded body.
                string credential = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{strClientID}:{strClientSecret}"));

                // The base address ends in /API/token with no trailing slash, so resolving the
                // relative path replaces "token" and the request goes to
                // ServiceURL/API/oauth/access_token/.
                using var client = new HttpClient
                {
                    BaseAddress = new Uri(strURL + "/API/token")
                };
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Basic {credential}");

                using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");

                string postData = "grant_type=client_credentials";
                tokenRequest.Content = new StringContent(postData, Encoding.UTF8, "application/x-www-form-urlencoded");

                using HttpResponseMessage response = await client.SendAsync(tokenRequest).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }


                // On a non-success status strResponse stays empty, deserializing it yields null,
                // and reading access_token throws, so the catch returns an empty string.
                var authResult = JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse);
                return authResult.access_token;
            }
            catch (Exception generalException)
            {
                MqEventLog.LogError(generalException);
                return "";
            }
        }

    }
}
