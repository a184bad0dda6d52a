/*
 * Runs user imports and related operations for every stored import rule of the Users entity and
 * PowerSchool source type that `ImportRuleCollection.Load` returns for the session. Each public
 * entry point follows the same path: load the rules, then for each rule build a `UserImportRule`,
 * block on `GetAuthenticationToken` for an OAuth bearer token, and hand the rule, session and
 * token to a new `PowerSchoolImporter`. Rules are processed one after another, and each rule gets
 * its own token. The entry points catch and log every exception themselves, so callers never see a
 * failure.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Holds no state of its own; every method takes the session and rules it needs as arguments,
    /// so one instance can serve any number of calls.
    /// </summary>
    public class PowerSchoolConnector
    {
        public PowerSchoolConnector()
        {
        }

        /// <summary>
        /// Timeout in milliseconds for `Task.Wait`. It applies separately to each wait, so one rule
        /// in `ImportUsers` can block for up to this long on the token and again on the import.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_PS = 43200000; // 12 hours
        /// <summary>
        /// Asks the importer for a student count for every loaded rule, with no schedule check,
        /// passing `conditionsQuery` through unchanged. Rules are awaited one at a time in load
        /// order.
        /// </summary>
        public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - Start");
                List<ImportRule> PowerSchoolRules = ImportRuleCollection.Load(
                    ImportRule.ImportEntityType.Users,
                    ImportRule.SourceSystemType.PowerSchool,
                    session
                );
                // A null list is the only case that logs the warning; an empty list just logs
                // Start and End.
                if (PowerSchoolRules != null)
                {
                    if (PowerSchoolRules.Count > 0)
                    {
                        VNProject usersProject = session.Projects.GetUsersProject();
                        foreach (ImportRule rule in PowerSchoolRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount. Executing # rule: " + rule.ID);
                            UserImportRule userRule = new UserImportRule(session, rule);

                            Task<string> TMP_getToken = GetAuthenticationToken(rule);

                            // Blocks the calling thread until the token task finishes or the
                            // timeout passes. On timeout the rule is skipped with no log entry.
                            // Because `GetAuthenticationToken` turns its own failures into an
                            // empty string, a finished wait can still yield an empty token, and
                            // the importer is built with it anyway.
                            if (TMP_getToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = TMP_getToken.Result;
                                // Logs only whether a token came back, as true or false.
                                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount authToken received: " + !string.IsNullOrEmpty(authToken));
                                PowerSchoolImporter pSchoolImporter = new PowerSchoolImporter(userRule, session, authToken);

                                await pSchoolImporter.GetStudentCount(conditionsQuery);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same rule loop as `GetStudentsCount`, with no schedule filter, but it calls the
        /// importer's extension test instead of the count.
        /// </summary>
        public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - Start");
                List<ImportRule> PowerSchoolRules = ImportRuleCollection.Load(
                    ImportRule.ImportEntityType.Users,
                    ImportRule.SourceSystemType.PowerSchool,
                    session
                );
                if (PowerSchoolRules != null)
                {
                    if (PowerSchoolRules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: " + PowerSchoolRules.Count);
                        VNProject usersProject = session.Projects.GetUsersProject();
                        foreach (ImportRule rule in PowerSchoolRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: " + rule.ID);
                            UserImportRule userRule = new UserImportRule(session, rule);

                            Task<string> TMP_getToken = GetAuthenticationToken(rule);

                            if (TMP_getToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = TMP_getToken.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions authToken received: " + !string.IsNullOrEmpty(authToken));

                                var pSchoolImporter = new PowerSchoolImporter(userRule, session, authToken);
                                await pSchoolImporter.TestPowerSchoolExtensions();
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs a full import, but only for rules whose `IsTimeToRun` reports true at the moment of
        /// the call.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start");
                List<ImportRule> PowerSchoolRules = ImportRuleCollection.Load(
                    ImportRule.ImportEntityType.Users,
                    ImportRule.SourceSystemType.PowerSchool,
                    session
                );
                if (PowerSchoolRules != null)
                {
                    // After this filter an empty list is not null, so when no rule is due nothing
                    // runs and no warning is logged.
                    PowerSchoolRules = PowerSchoolRules.Where(r => r.IsTimeToRun()).ToList();

                    if (PowerSchoolRules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + PowerSchoolRules.Count);
                        VNProject usersProject = session.Projects.GetUsersProject();
                        foreach (ImportRule rule in PowerSchoolRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rule: " + rule.ID);
                            UserImportRule userRule = new UserImportRule(session, rule);

                            Task<string> TMP_getToken = GetAuthenticationToken(rule);

                            if (TMP_getToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = TMP_getToken.Result;
                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken received: " + !string.IsNullOrEmpty(authToken));
                                // Must be set before the importer is constructed so the importer
                                // sees it on the rule it receives.
                                userRule.SkipIfNoEmail = true;
                                PowerSchoolImporter pSchoolImporter = new PowerSchoolImporter(userRule, session, authToken);
                                // Only an import that finishes within the timeout records last-run
                                // data; a timed-out import leaves the rule's last-run state as it
                                // was. If the import task faults, `Wait` throws an
                                // `AggregateException`. The outer catch then logs it, and any
                                // remaining rules in the loop are not run.
                                if (pSchoolImporter.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users");
                                    rule.SetLastRunData(1);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Warning);
                }
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Used only as the deserialization target for the token response. `access_token` comes
        /// from the base type, and `expires_in` is read as a string and not used here.
        /// </summary>
        private class PowerSchoolOAuth : SecurityToken.TokenResponse
        {
            public string expires_in { get; set; }
        }

        /// <summary>
        /// Performs an OAuth 2 client-credentials request. It sends an HTTP Basic header holding
        /// base64 of "ClientID:SecretKey" and POSTs the form body `grant_type=client_credentials`
        /// to `oauth/access_token/` relative to the rule's `ServiceURL`. It returns the
        /// `access_token` field of the JSON reply.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                var strResponse = "";
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;
                MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + strURL + "; strClientID=" + strClientID);

                // Base 64 encoding
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", strClientID, strClientSecret)));

                // The request path is relative, so it follows standard URI resolution. A base
                // ending in "/api/" gives "/api/oauth/access_token/", while a base ending in
                // "/api" drops the last segment and gives "/oauth/access_token/" at the host root.
                // An invalid or null `ServiceURL` throws here and ends in the catch.
                using var httpClient = new System.Net.Http.HttpClient { BaseAddress = new Uri(strURL) };
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Basic {0}", credentials));
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "oauth/access_token/");
                request.Content = new System.Net.Http.StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");
                using System.Net.Http.HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
                // On a non-success status the body is never read and `strResponse` stays empty.
                // Json.NET then deserializes "" to null, and reading `access_token` throws, which
                // leads to the catch and an empty token.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }
                return JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse).access_token;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Callers receive an empty string instead of an exception, which is why they check
                // the token with `IsNullOrEmpty`.
                return "";
            }
        }

        public void SyncCharges(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("SyncCharges");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
        {
            int[] retVals = null;
            try
            {
                DtsRecordCollection recs = project.Records;
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.AddCondition_IsNull("Related_Money_Transaction");
                retVals = recs.GetIDs(sb);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retVals;
        }
    }
}
