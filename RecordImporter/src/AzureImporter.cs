/*
 * Drives Microsoft Graph imports for builtin import rules. The constructor loads the rules.
 * SyncAll reloads the enabled rules that are due, builds a connector and an asset importer for
 * each, and passes the selected entity kinds to RunSelected. User import goes through each mapped
 * group, finds the Azure group by display name through the Graph client, and hands member import
 * to a group importer. The connector and assetImporter fields are shared state: SyncAll sets them,
 * and ImportUsers, RunSelected and SyncGroupUsers read them, so they must be set before those
 * methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;
using Newtonsoft.Json;
using static RecordImporter.AzureImporter;
using Task = System.Threading.Tasks.Task;
using Group = Microsoft.Graph.Group;
using DeviceClient = Microsoft.Graph.Device;

namespace RecordImporter
{
    public partial class AzureImporter
    {
        /// <summary>
        /// Loaded once in the constructor. GetImportList returns this list and Sync iterates it,
        /// while SyncAll loads its own copy of the rules.
        /// </summary>
        private List<ImportRule> _mIntegr;
        /// <summary>
        /// SyncAll replaces this with a new connector for each rule. ImportUsers and SyncGroupUsers
        /// get the Graph client and wait on tasks through it.
        /// </summary>
        public AzureConnector connector;
        /// <summary>
        /// Also replaced for each rule in SyncAll. RunSelected takes the rule for user import from
        /// it and calls its device imports.
        /// </summary>
        public AzureAssetImporter assetImporter;
        public enum Services
        {
            Azure,
            Intune
        }
        private MqCensusSessionCore _session;

        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
            // This static setting is process-wide, so it applies to every later connection made
            // through ServicePointManager in the process, not only to Graph calls.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            _mIntegr = ImportRuleCollection.Load(ImportRule.ImportEntityType.Builtin, ImportRule.SourceSystemType.MSGraph, session);
        }
        public List<ImportRule> GetImportList()
        {
            // Returns the list itself rather than a copy, so a caller that changes it changes what
            // Sync iterates.
            return _mIntegr;
        }

        public static void ParseExtensionAttributes(AssetBase assetToImport, KeyValuePair<string, object> extensions)
        {
            try
            {
                // Reads the extension value's text as a JSON object of string pairs. A malformed
                // value, or a null Value, throws and lands in the catch below.
                var ext = JsonConvert.DeserializeObject<Dictionary<string, string>>(extensions.Value.ToString());

                foreach (var ka in ext)
                {
                    // Null entries are skipped. Every other value is added under the Notes key,
                    // one Add per entry.
                    if (ka.Value == null)
                        continue;
                    assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Notes, ka.Value);
                }
                
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug level and swallowed, so the asset keeps whatever
                // entries were added before the error.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
            }
        }

        public static string PrintGraphData(object assetSrc)
        {
            string data = "";
            try
            {
                StringBuilder sb = new System.Text.StringBuilder();
                // Writes one Name=Value; pair per property. For an object with Id=5 and a null
                // Name, the text is "Id=5;Name=;".
                foreach (PropertyDescriptor item in TypeDescriptor.GetProperties(assetSrc))
                {
                    string name = "";
                    if (item.Name != null) name = item.Name;
                    object value = item.GetValue(assetSrc);
                    string nameValue = name + "=";
                    nameValue += (value != null) ? value.ToString() : "";
                    sb.Append(nameValue);
                    sb.Append(";");
                }
                data = sb.ToString();

            }
            catch (Exception e)
            {
                // If reading any property throws, the partial text is discarded and the method
                // returns an empty string.
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Minor);
            }
            return data;
        }
        public static bool ProcessUsers(Asset asset, MqCensusSessionCore session)
        {
            bool result = true;
            //We needed to deal with the possibility of having several users in one asset
            //we still import the whole list so that Lorviren can reassign and copy the users into the same row
            //but we assign the one with the odl way: by default, preferring the AzureId if it exists
            //and then calling the function that deals with every other use case in differnt flows.
            UserAccount ua;
            // The collection is built outside the try, so an exception from its construction
            // reaches the caller instead of producing false.
            UserAccountCollection uac = new UserAccountCollection(session);
            try
            {
                // When no account matches, the asset stays unassigned and the method still returns
                // true. GetAccount swallows its own errors, so false comes only from an exception
                // thrown elsewhere in this block.
                ua = GetAccount(asset.PrimaryUser, uac);
                if (ua != null)
                {
                    asset.Assign(ua);
                }
            }
            catch (Exception ex)
            {
                result = false;
                MqEventLog.LogError(ex);
            }
            return result;
        }

        public void ImportUsers(ImportRule rule)
        {
            try
            {

                rule.InitializeImport(true);

                Field fld = _session.Projects.Get(VNProject.ProjTemplate.ImportRules).Fields.GetField(ConfigurationItem.DtsFields.Log);
                // Clears the rule's Log field so that this run's messages start from empty.
                rule.DtsRecord.UpdateField(fld.ID, string.Empty);

                var userImportRule = new UserImportRule(_session, rule);

                rule.Logger.LogInformation("Staring User Import.", MqEventLog.EventLogLevel.Full);
                rule.CommitLog(1, null);


                rule.Logger.LogInformation($"Creating provider with: \nClient:{rule.ClientID} \nSecret key:*** \n serviceURL:{rule.ServiceURL} \ntennantiD{rule.TenantID}", MqEventLog.EventLogLevel.Minor);

                GraphServiceClient graphClient = null;
                // Needs connector to be set for the current rule, as SyncAll does before it calls
                // RunSelected.
                graphClient = connector.GetGraphClient();
                
                try
                {
                    
                    // SyncGroupUsers catches its own errors, so one failing group does not stop
                    // the others. This catch covers failures of the loop itself, such as reading
                    // MappedGroups.
                    foreach (MappedEntity userGroup in rule.MappedGroups.List)
                    {
                        SyncGroupUsers(userGroup, userImportRule, graphClient);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Minor);
                }
                // After the per-group sync, requests the groups collection only to log how many
                // groups came back.
                var adgtask = graphClient.Groups.Request().GetAsync();

                connector.WaitForTask(adgtask);
                // The result is read only when the task ran to completion. A faulted or unfinished
                // task skips this logging without any message.
                if (adgtask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    if ((adgtask.Result).Count > 0)
                    {
                        rule.Logger.LogInformation("MSGraphImporter.GetUsers: Finished getting found groups: " + (adgtask.Result).Count, MqEventLog.EventLogLevel.Minor);

                        string data = PrintGraphData(adgtask);
                        rule.Logger.LogInformation($"groups data:{data}", MqEventLog.EventLogLevel.Minor);
                    }
                    else
                    {
                        MqEventLog.LogError(
                            "MSGraphImporter.ImportUsers: NO Groups return", MqEventLog.EventLogLevel.Minor);
                    }
                }

                // Any exception before this point jumps to the outer catch, and FinalizeImport is
                // then skipped.
                rule.FinalizeImport(1);

            }
            catch (Exception e)
            {
                MqEventLog.LogError("GetAzureUsers: " + e, MqEventLog.EventLogLevel.Full);
            }
        }

        public void Sync()
        {
            // A rule runs only if it is enabled, has a scheduled task, and that task reports that
            // it is time to run.
            foreach (var integration in _mIntegr)
            {
                if (!integration.Enabled)
                    continue;
                var runInfo = integration.GetScheduledTask();
                if (runInfo == null) 
                    continue;
                bool doRun = runInfo.IsTimeToRun();
                if (!doRun) 
                    continue;
                
                //Sync with new sync
                new VIZORWebAPIClient(_session).syncMS();
                // This line is reached only after the web API sync returns. An exception from that
                // sync is not caught here, so it leaves Sync and the run is not marked finished.
                runInfo.FinishRun();

            }
        }

        public bool SyncAll()
        {

            bool result = false;
            try
            {
                // Kept for the asset importers built below, one per rule.
                _assetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
              
                // Rules are reloaded here rather than taken from _mIntegr, so changes made since
                // construction are seen. A null result skips straight to the Done log.
                var enabledRules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Builtin, ImportRule.SourceSystemType.MSGraph, _session);
                if (enabledRules!=null)
                {
                    // IsTimeToRun filters out rules that are not yet due. An empty list leads to
                    // the warning below.
                    enabledRules = enabledRules.Where(r => r.IsTimeToRun()).ToList();
                    MqEventLog.LogInformation("MSGraphImporter.SyncAll."+enabledRules.Count);

                    if (enabledRules.Count > 0)
                    {
                        MqEventLog.LogInformation(
                            "MSGraphImporter.SyncAll. Will import " + enabledRules.Count +
                            " rules from Azure", MqEventLog.EventLogLevel.Minor, "SyncAll");
                        Field fld = _session.Projects.Get(VNProject.ProjTemplate.ImportRules).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                        foreach (ImportRule rule in enabledRules)
                        {
                            // Reads the rule's multi-choice selection as a list of choice IDs,
                            // which RunSelected compares with the sync entity values.
                            var entities=rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(fld);
                            rule.Logger.Clear();
                            rule.Logger.LogInformation($"Entities:{entities.Count} found", MqEventLog.EventLogLevel.Minor);
                            //USe the connector to hide the provider IMS graph details
                            connector = new AzureConnector(rule);

                            // Both shared fields are overwritten for each rule before RunSelected,
                            // so every entity import in this pass of the loop uses this rule's
                            // connection and settings.
                            assetImporter=new AzureAssetImporter(_assetProject, rule);

                            RunSelected(entities);
                            rule.Logger.LogInformation($"Ran:{entities.ToString()}", MqEventLog.EventLogLevel.Minor);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("SyncAll: there are no import rules to execute",
                            MqEventLog.EventLogLevel.Minor);
                    }
                }
            MqEventLog.LogInformation("MSGraphImporter.SyncAll: Done!!");
            
            }
            catch (Exception e)
            {
                // The catch sits outside the rule loop, so an exception in one rule stops the
                // remaining rules of this pass.
                MqEventLog.LogError("SynAll: " + e, MqEventLog.EventLogLevel.Minor);
            }
            return result;
        }

        public void RunSelected(List<int> entities)
        {
            // Each entity kind is checked on its own, in the order users, computers, Entra
            // computers. A selection with several kinds runs each in turn, and an empty list runs
            // nothing. User import takes its rule from assetImporter, which SyncAll set together
            // with connector.
            if(entities.Contains((int)ConfigurationItem.DtsFields.SyncEntities.Users)) ImportUsers(assetImporter._importRule); //Users 8   
            if(entities.Contains((int)ConfigurationItem.DtsFields.SyncEntities.Computers)) assetImporter.ImportDevices(connector); //Computers 1  
            if(entities.Contains((int)ConfigurationItem.DtsFields.SyncEntities.EntraComputers)) assetImporter.ImportEntraDevices(connector); //Entra Computers 99
        }

        private static UserAccount GetAccount(string User, UserAccountCollection uac)
        {
            UserAccount ua = null;
            try
            {
                // The lookup falls through external ID, email, logon name and finally any key, and
                // the first non-null match wins. For example, a value that matches only an
                // account's email returns that account at the second step.
                ua = uac.FirstWithExternalID(User);
                if (ua == null)
                {
                    ua = uac.FirstWithEmail(User);
                }

                if (ua == null)
                {
                    ua = uac.FirstWithLogonName(User);
                }

                if (ua == null)
                {
                    ua = uac.FirstWithAnyKey(User);
                }
            }
            catch (Exception e)
            {
                // Each step runs only while ua is still null, so an exception at any step leaves
                // ua null. Lookup errors therefore look the same as no match to the caller.
                MqEventLog.LogError(e);
            }

            return ua;
        }

        private void ImportSoftware(ImportRule importRule)
        {

        }

        private void SyncGroupUsers(MappedEntity mappedUserGroup,
            UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {

            try
            {
                userImpRule.ImpRuleDefinition.Logger.LogInformation("Synchronizing with Azure group: " + mappedUserGroup.ExternalName, MqEventLog.EventLogLevel.Minor);
                
                // The display name goes into an OData filter with single quotes doubled, so
                // O'Brien becomes displayName eq 'O''Brien'. A null name becomes an empty filter
                // value.
                var adgtask = graphSvcClient.Groups.Request().Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? "").Replace("'", "''") + "'").GetAsync();
                connector.WaitForTask(adgtask);
                if (adgtask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    var adObject = adgtask.Result;

                    // The group importer is created even when no group matches. With zero results
                    // nothing is imported and nothing more is logged.
                    AzureGroupImporter adGroupImporter = new AzureGroupImporter(userImpRule, _session, graphSvcClient);
                    if (adObject.Count > 0)
                    {
                        // When several groups share the display name, only the first one returned
                        // is imported.
                        Group group = (adObject)[0];

                        userImpRule.ImpRuleDefinition.Logger.LogInformation(
                            "Starting getting Users from group " + group.DisplayName + " at: " +
                            DateTime.Now.ToString(), MqEventLog.EventLogLevel.Debug);
                        var groupUsers = adGroupImporter.ImportUsers(group, mappedUserGroup.InternalName);
                        connector.WaitForTask(groupUsers);
                        if (groupUsers.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {

                            userImpRule.ImpRuleDefinition.Logger.LogInformation(
                                "Finished getting Users from group " + group.DisplayName + " at: " +
                                DateTime.Now.ToString(), MqEventLog.EventLogLevel.Debug);
                        }
                        else
                        {
                            // Any status other than completed is reported as a timeout, including
                            // a faulted task.
                            MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at Debug level and not rethrown, so ImportUsers goes on to the
                // next mapped group.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
            }

        }
    }
}
