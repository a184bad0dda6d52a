/*
 * Imports Chrome OS devices from the Google Admin Directory API into the asset project, and
 * separately checks each device's org unit in Google against the one stored on its asset. Import
 * prepares one shared ImportProcessParameters object: log number, counters, time range and
 * continuation. It builds one ImportProcess and one GoogleConnector. When Source_Filter_2 contains
 * an "id:" term it runs a single query across every OU. Otherwise it walks each top-level OU in
 * Source_Filter_1 and then that OU's children, one request per OU. UpdateDevicesInGoogle pages
 * through all devices up to the rule's MaxToProcess limit and hands each asset whose OU differs to
 * an external executer.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using System.Linq;
using VNDBUtils;

namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        /// <summary>
        /// A Source_Filter_2 value containing this text is taken to target specific devices, which
        /// switches the import from OU walking to a single query.
        /// </summary>
        public const string QRY_SN = "id:";
        public const string IMPORT_FOLDER_CHROMEBOOKS = "ChromeOsDevices";

        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";

        private MqCensusSessionCore _session;
        private DirectoryService _directoryService;
        private ImportRule _importRule;

        /// <summary>
        /// The asset project is opened once here and reused by every import step. A null
        /// directoryService is accepted; Import then does nothing, and UpdateDevicesInGoogle only
        /// logs.
        /// </summary>
        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
            _assetProject = _session.OpenProject(VNProject.ProjTemplate.AdmAllTypes);
        }

        public void Import(ImportProcessParameters parameters)
        {
            Import_Chromebooks(parameters);
        }

        private void Import_Chromebooks(ImportProcessParameters parameters)
        {
            try
            {
                // The log number 2 set here is what CommitLog receives when an OU returns no
                // devices.
                parameters.LogNumber = 2;
                if (_directoryService != null)
                {
                    // The counter reset happens once, before any OU is processed. The flag is then
                    // cleared, so the parameters object handed to the import process carries
                    // false.
                    if (parameters.ResetCountersOnStart)
                    {
                        _importRule.InitializeImport(parameters.EraseLogOnStart);
                    }

                    parameters.ResetCountersOnStart = false;

                    string queryInfo;
                    // queryInfo records whether the conditions of query 100 further filter
                    // devices; with no conditions it says the query is not applied.
                    VNQuery query = _assetProject.Queries.Get(100);
                    if (query != null && query.ConditionExpressions.Count > 0)
                    {
                        queryInfo = "Devices need to meet these conditions of the query 'System: Sync From Google': " + query.ConditionExpressions.Print() + "\n";
                    }
                    else
                    {
                        queryInfo = "Since the query 'System: Sync From Google' has no conditions, it will not be used to additionally filter them ";
                    }
                    queryInfo += "before synchronizing with BRAVOVIO.";

                    // The time range is fixed before continuation is decided.
                    // UseImportContinuation then overrides the incoming value when only new
                    // entities are queried or a device filter is set.
                    SetImportTimeRange(parameters);
                    parameters.UseImportContinuation = UseImportContinuation(parameters);

                    
                    ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> chromebookProcess = new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(_assetProject, _importRule, parameters);
                    GoogleConnector gCon = new GoogleConnector(_importRule, _directoryService);

                    // For a device-specific query the OU is empty and children are included, so
                    // one request covers the whole OU tree.
                    if (IsQueryingSpecificDevices())
                    {
                        Import_ChromebooksFromOneOU(parameters, gCon, chromebookProcess, "", true);
                    }
                    else
                    {
                        Import_ChromebooksFromOUs(parameters, gCon, chromebookProcess);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// DateTime.MaxValue marks a bound that has not been set, and only unset bounds are filled.
        /// The start comes from the rule. The end takes the rule record's Planned_End_Date unless
        /// that field is empty (MinValue), in which case ImportUntilTS stays MaxValue.
        /// </summary>
        private void SetImportTimeRange(ImportProcessParameters parameters)
        {
            if(parameters.ImportFromTS==DateTime.MaxValue)
            {
                parameters.ImportFromTS = _importRule.GetTimestampToImportFrom(_assetProject, parameters);   
            }
            if(parameters.ImportUntilTS == DateTime.MaxValue)
            {
                DateTime plannedEndDate = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Planned_End_Date);
                if(plannedEndDate!=DateTime.MinValue)
                {
                    parameters.ImportUntilTS = plannedEndDate;
                }
            }

        }
        /// <summary>
        /// Contains is ordinal and case-sensitive: "id:5CD123" selects device mode, but "ID:5CD123"
        /// does not. An empty or null filter gives false.
        /// </summary>
        private bool IsQueryingSpecificDevices()
        {
            bool isQueryingSpecificDevices = false;
            if (!string.IsNullOrEmpty(_importRule.Source_Filter_2))
            {
                isQueryingSpecificDevices = _importRule.Source_Filter_2.Contains(QRY_SN);
            }
            return isQueryingSpecificDevices;
        }
        /// <summary>
        /// Source_Filter_1 is parsed as a multi-choice list, and each value is treated as a
        /// top-level OU path. An empty list logs a count of 0 and imports nothing.
        /// </summary>
        private void Import_ChromebooksFromOUs(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            MultiChoiceValues topLevelOus = new MultiChoiceValues(_importRule.Source_Filter_1);
            _importRule.Logger.LogInformation("Importing devices per Org Unit specified for tenant:" + _importRule.TenantID + ". Number of top level OUs: " + topLevelOus.Values.Count, MqEventLog.EventLogLevel.LogAlways);

            foreach (string ou in topLevelOus.Values)
            {
                Import_ChromebooksFromOUAndChildren(parameters, gCon, importProcess, ou);
            }
        }
        /// <summary>
        /// The parent OU is queried without its children, and then each child returned by
        /// GetAllOUChildren is queried on its own. EraseLogOnStart is set to false after the
        /// parent, so the children's runs do not erase the log. An exception from listing the
        /// children is logged here, and the caller moves on to the next top-level OU.
        /// </summary>
        private void Import_ChromebooksFromOUAndChildren(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess, string ou)
        {
            try
            {
                Import_ChromebooksFromOneOU(parameters, gCon, importProcess, ou, false);

                IEnumerable<string> childrenOUs = gCon.GetAllOUChildren(ou);
                importProcess.Parameters.EraseLogOnStart = false;
                int counter = 1;
                foreach (string childOU in childrenOUs)
                {
                    _importRule.Logger.LogInformation("Now processing child OU " + childOU + " (" + counter + " of " + System.Linq.Enumerable.Count(childrenOUs) + ").", MqEventLog.EventLogLevel.LogToServer);
                    Import_ChromebooksFromOneOU(parameters, gCon, importProcess, childOU, false);
                    counter++;
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Only the first page is fetched here, through ExecuteRequest with the values 20 and 2000
        /// and the request's current page token. That page is passed by ref to
        /// importProcess.Import, which may replace it.
        /// </summary>
        private void Import_ChromebooksFromOneOU(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess, string ou, bool includeChildrenOUs)
        {
            try
            {
                ChromeosdevicesResource.ListRequest request = gCon.GetDevicesRequest(ou, ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL, parameters, includeChildrenOUs);
                ChromeOsDevices gDevices = GoogleConnector.ExecuteRequest<ChromeOsDevices>(request, 20, 2000, _importRule, request.PageToken);
                int devicesCount = 0;
                if (gDevices.Chromeosdevices != null)
                {
                    devicesCount = gDevices.Chromeosdevices.Count;
                }
                // The logged count covers only the first page, not the OU's full device total.
                _importRule.Logger.LogInformation("Google returned: " + devicesCount + " devices in the first page for the specified query and OU (not including child OUs): " + ou, MqEventLog.EventLogLevel.LogToServer);

                // The header is set before either branch, so even an empty OU's committed log
                // names the OU and the Google query text.
                parameters.FirstLogHeader = "OU: " + ou + ", Google Query:" + request.Query;
                // Each OU with devices gets a new converter seeded with ImportFromTS. An OU with
                // none skips the import but still commits its log entry.
                if (gDevices != null && devicesCount > 0)
                {
                    GoogleAssetConverter googleAssetConverter = new GoogleAssetConverter(_assetProject, _importRule, parameters.ImportFromTS );
                    importProcess.Import(request, ref gDevices, googleAssetConverter);
                }
                else
                {
                    _importRule.CommitLog(parameters.LogNumber);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Lists every device across all OUs, with no parameters and direct Execute calls, page by
        /// page. The limit is checked only after each whole page. For example, with MaxToProcess
        /// 150 and 100-device pages, page 1 ends at 100, which is under 150, so page 2 is fetched;
        /// after it the total is 200 and the loop stops. A MaxToProcess of 0 means no limit.
        /// </summary>
        public void UpdateDevicesInGoogle(IExternalEntityActionExecuter googleClient)
        {
            try
            {
                if (this._directoryService != null)
                {
                    MqEventLog.LogInformation("Getting list for Directory Name:" + this._directoryService.Name);
                    ProgressOfItemsProcessed itemProcessProgress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    GoogleConnector gCon = new GoogleConnector(_importRule, _directoryService);
                    ChromeosdevicesResource.ListRequest listRequest = gCon.GetDevicesRequest("", ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL);
                    ChromeOsDevices devicesPage = listRequest.Execute();
                    if (devicesPage != null)
                    {
                        while (devicesPage != null && devicesPage.Chromeosdevices != null)
                        {
                            itemProcessProgress.CurrentPage++;
                            UpdateDevicesInGoogle(devicesPage.Chromeosdevices, itemProcessProgress, googleClient);
                            itemProcessProgress.OnPageComplete();
                            if (!string.IsNullOrEmpty(devicesPage.NextPageToken))
                            {
                                if ((itemProcessProgress.TotalProcessed < _importRule.MaxToProcess) || _importRule.MaxToProcess == 0)
                                {
                                    listRequest.PageToken = devicesPage.NextPageToken;
                                    devicesPage = listRequest.Execute();
                                    continue;
                                }
                            }
                            // This limit message is also logged after the last page, when there is
                            // no next page token.
                            MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess + " items to process. 0 means no limit.", MqEventLog.EventLogLevel.LogAlways);
                            devicesPage = null;
                        }

                    }
                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + itemProcessProgress.TotalProcessed);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.LogAlways);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Each device is matched to an asset by its DeviceId as external ID. When
        /// DtsField_Text.Equal reports the OUs differ, the asset's stored OU is passed to UpdateOU.
        /// Devices with no matching asset still count toward TotalProcessed. An exception ends this
        /// page early, and the caller goes on to the next page.
        /// </summary>
        private void UpdateDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress, IExternalEntityActionExecuter googleClient)
        {
            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.AdmAllTypes);

                foreach (ChromeOsDevice cd in chromeDevicesPage)
                {
                    string googleOU = cd.OrgUnitPath;
                    DtsRecord asset = assetsProject.Records.GetRecordWithExternalID(cd.DeviceId);
                    if (asset != null)
                    {
                        string vzOU = asset.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                        if(!DtsField_Text.Equal(googleOU,vzOU))
                        {
                            MqEventLog.LogInformation("Asset ID:" + asset.ID + " has an OU in MITEVIO:\n" + vzOU + " but the OU in Google is:\n" + googleOU, MqEventLog.EventLogLevel.LogAudits);
                            googleClient.UpdateOU(asset, vzOU, _importRule);
                        }
                        else
                        {
                            MqEventLog.LogInformation("Asset ID:" + asset.ID + " has an OU in MITEVIO:\n" + vzOU + " and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.LogToServer);
                        }
                    }
                    processProgress.LastItemProcessed = cd.SerialNumber;
                    processProgress.TotalProcessed++;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Continuation starts from the incoming value and is forced off in two cases. For example,
        /// UseImportContinuation true with QueryNewEntitiesOnly false and Source_Filter_2 "id:X"
        /// returns false; true with both unset returns true.
        /// </summary>
        private bool UseImportContinuation(ImportProcessParameters parameters)
        {
            bool useImportContinuation = parameters.UseImportContinuation;
            if (parameters.QueryNewEntitiesOnly)
            {
                useImportContinuation = false;
            }
            else if (!String.IsNullOrEmpty(_importRule.Source_Filter_2))
            {
                useImportContinuation = false;
            }
            return useImportContinuation;
        }
    }
}
