/*
 * Implements Google's IDataStore so the Google API client keeps its credential entries as JSON
 * strings in the credential list on SessionGsuite, backed by a database record for persistence.
 * Reads check the in-memory list first. On a miss for a key without "oauth_", they fall back to
 * the token stored in an import rule's Configuration field. Writes update the list and, for the
 * same keys, save the serialized value to that record. Each database access opens and closes its
 * own trusted session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Google.Apis.Util.Store;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static MqUtilsNET.MqEventLog;
using MqCenCore;
using MqUtilsNET;

namespace GSuiteAPI
{
    public class GSuiteDataStore : IDataStore
    {
        private const string ServiceEncryptionKey = "<service-encryption-key>";

        /// <summary>
        /// Selects the import rule that holds the persisted token; zero means the first GSuite
        /// mobile import rule is used instead.
        /// </summary>
        private int _integrationRecID;
        public GSuiteDataStore(int integrationRecID)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.", EventLogLevel.Trace);
            // Replaces the shared credential list, so creating a store drops any entries held in
            // memory; the database copy is untouched.
            SessionGsuite.Credentials = new List<Item>();
            _integrationRecID = integrationRecID;

        }
        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ", EventLogLevel.Trace);
            await Task.Run(() =>
           {
               SessionGsuite.Credentials = null;
               SessionGsuite.Credentials = new List<Item>();
           });
        }
        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key, EventLogLevel.Trace);
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            await Task.Run(() =>
            {
                // Only the first entry with the key is removed.
                var cr = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();
                SessionGsuite.Credentials.Remove(cr);
            });
        }

        public Task<T> GetAsync<T>(string key)
        {
            // Stays default(T) when nothing is found in memory or in the database, for example
            // null for a class type.
            T result = default(T);
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key, EventLogLevel.Trace);

                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }

                var item = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();
                if (item != null)
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, Value found for Key: " + key, EventLogLevel.Trace);
                    result = item == null ? default(T) : JsonConvert.DeserializeObject<T>(item.Value);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key, EventLogLevel.Trace);

                    String sResult = null;

                    // Keys containing "oauth_" live only in memory. Any other key falls back to
                    // the one token stored on the integration record.
                    if (!key.Contains("oauth_"))
                    {
                        sResult = GetTokenFromDB(_integrationRecID);
                        // GetTokenFromDB returns an empty string for a missing record or a read
                        // error, and this check leaves result at default in those cases.
                        if (!String.IsNullOrEmpty(sResult))
                            result = JsonConvert.DeserializeObject<T>(sResult);
                    }
                }
            }
            catch (Exception exp)
            {
                MqEventLog.LogError(exp);
                throw;
            }
            // The lookup ran synchronously; Task.FromResult only wraps the value for the async
            // interface.
            return Task.FromResult<T>(result);
        }
        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key, EventLogLevel.Trace);
                    string serialized = JsonConvert.SerializeObject(value);
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, storing value in key: " + key, EventLogLevel.Trace);
                    // Add-or-replace keeps at most one entry per key; SingleOrDefault throws if
                    // two entries share a key.
                    Item item = SessionGsuite.Credentials.SingleOrDefault((x) => x.Key == key);
                    if (item == null)
                        SessionGsuite.Credentials.Add(new Item { Key = key, Value = serialized });
                    else
                        item.Value = serialized;
                    // The same "oauth_" rule as in GetAsync applies, so only keys that can be read
                    // back from the database are saved there.
                    if (!key.Contains("oauth_"))
                    {
                        SaveTokenToDB(serialized);
                    }
                }
                catch (Exception exp)
                {
                    MqEventLog.LogError(exp);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + (exp.InnerException?.Message ?? exp.Message));
                    throw exp;
                }
            });
        }
        public void ClearToken()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, EventLogLevel.Always);
            SessionGsuite.Credentials = null;
            SessionGsuite.Credentials = new List<Item>();
            // Writing an empty string blanks the Configuration field, so a later GetAsync miss
            // finds no token and returns default.
            SaveTokenToDB("");
        }

        /// <summary>
        /// Returns the Configuration field of the chosen import rule. It returns an empty string
        /// when no record is found or any exception occurs; exceptions are logged, not rethrown.
        /// </summary>
        private String GetTokenFromDB(int integrationRecordID)
        {
            String result = "";
            ImportRule integrationRecord = null;
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, ServiceEncryptionKey);
                if (integrationRecordID != 0)
                {
                    integrationRecord =  ImportRuleCollection.Get(integrationRecordID, session);
                }
                else
                {
                    // With no record ID, the first GSuite mobile import rule is read, as
                    // SaveTokenToDB writes it.
                    integrationRecord = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Mobile, ImportRule.SourceSystemType.GSuite, session);
                }
                if (integrationRecord != null)
                {
                    result = MqCenUtils.IfNull(integrationRecord.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, value read from integration record", EventLogLevel.Trace);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            finally
            {
                // Runs on success and on failure, including when opening the session threw.
                session.CloseSession();
            }
            return result;
        }
        /// <summary>
        /// Returns true only when the record is found and its Update reports success; neither
        /// StoreAsync nor ClearToken checks the result.
        /// </summary>
        private bool SaveTokenToDB(string token)
        {
            bool saved = false;
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                MqEventLog.LogInformation("Updating the Google config token", EventLogLevel.Trace);
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, ServiceEncryptionKey);
                // Uses the same record choice as GetTokenFromDB, so reads and writes use one
                // record.
                ImportRule integrationRecord = _integrationRecID != 0 ? ImportRuleCollection.Get(_integrationRecID, session) : ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Mobile, ImportRule.SourceSystemType.GSuite, session);

                if (integrationRecord != null)
                {
                    // The collection is built against the configuration-item project template and
                    // holds only the Configuration field with the new token.
                    FieldValueCollection fvc = new FieldValueCollection(session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem));
                    fvc.Add(ConfigurationItem.DtsFields.Configuration, token);
                    saved = integrationRecord.DtsRecord.Update(fvc);
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            finally
            {
                session.CloseSession();
            }
            return saved;
        }

    }
}
