/*
 * Holds one Google DirectoryService per import rule, keyed by integration ID, and hands them out
 * either by ID or by the integration source recorded on an asset. A lookup returns null when no
 * service is held for that ID, and the by-ID path also logs a warning.
 */
namespace RecordImporter
{
    using Google.Apis.Admin.Directory.directory_v1;
    using MqCenCore;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    public class GoogleSessionDispatcher
    {
        private const string ApplicationName = "BRAVOVIO";
        private readonly MqCensusSessionCore _session;

        // One session per import rule
        private Dictionary<int, DirectoryService> _GoogleDirServices = new Dictionary<int, DirectoryService>();

        public GoogleSessionDispatcher(MqCensusSessionCore session)
        {
            _session = session;
        }

        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, Uri urlPageToAuthorize)
        {
            bool success = false;
            try
            {
                if (importRule == null || !importRule.Enabled)
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.", MqEventLog.EventLogLevel.SimpleScreenMessage);
                    return success;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }


        public DirectoryService Get(int integrationID)
        {
            DirectoryService ds = null;
            if (!_GoogleDirServices.ContainsKey(integrationID))
            {
                MqEventLog.LogWarning("No Google session opened found for integrationID: " + integrationID);
            }
            else
            {
                ds = _GoogleDirServices[integrationID];
            }
            return ds;
        }

        /// <summary>
        /// Reads the asset's record from the Assets project to get its IntegrationSource, then
        /// looks up that integration's service. Returns null for an ID of 0 or less, a missing
        /// record, or an integration with no service held.
        /// </summary>
        public DirectoryService Get(AssetBase asset)
        {
            DirectoryService ds = null;
            int assetID = asset.ID;
            if (assetID > 0)
            {
                var ir = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID);
                if (ir != null)
                {
                    int intSrc = ir.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    ds = Get(intSrc);
                }
            }
            return ds;
        }


        public bool Exists(int integrationID)
        {
            return _GoogleDirServices.ContainsKey(integrationID);
        }

        private void OnAfterOpenSession(DirectoryService directoryService, ImportRule importRule)
        {
            new GoogleConnector(importRule, directoryService).LoadOrganization();
        }
    }
}
