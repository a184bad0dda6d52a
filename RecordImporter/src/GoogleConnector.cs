/*
 * Wraps the Google Admin Directory API for one import rule: it builds paged ChromeOS device list
 * requests with a search query derived from the rule and the import parameters, counts devices per
 * org unit, suspends users, and resolves the rule's organization from the Google customer record.
 * The constructor keeps the rule, the DirectoryService and the rule's session, and the instance
 * methods reuse them on every call. The static ExecuteRequest runs any Directory request with a
 * linear backoff on rate-limit or internal-error messages, and GoogleGroup uses it as well.
 * CheckAssetSyncIsHealthy compares each enabled Google integration's last run and reported totals
 * with the Assets project and sends a notification when the figures look off.
 */
namespace RecordImporter
{
    using Google.Apis.Admin.Directory.directory_v1;
    using Google.Apis.Admin.Directory.directory_v1.Data;
    using MqCenCore;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public class GoogleConnector
    {
        /// <summary>
        /// Supplies the tenant (customer) ID, the source filters, the logger and the organization
        /// used by every call, and is also where the session comes from.
        /// </summary>
        private ImportRule _importRule;

        private DirectoryService _directoryService;

        private MqCensusSessionCore _session;

        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            // Cached so that LoadOrganization and LinkToOrganization can look up and create
            // organizations without going back through the rule.
            _session = _importRule.Session;
        }

        /// <summary>
        /// Convenience overload that passes a fresh ImportProcessParameters and always includes
        /// child OUs, so the query becomes a sync range starting from whatever start time a new
        /// parameters object holds. An empty org unit means the whole tenant, from the root.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "", ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL)
        {
            var parameters = new ImportProcessParameters();
            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }

        /// <summary>
        /// Builds the device list request but does not execute it. Pages hold 100 devices, sorted
        /// by serial number ascending, scoped to an OU when one is given. The query is
        /// Source_Filter_2 followed by exactly one of a registration range, a single device id or a
        /// sync range. The caller's parameters can change here: an ImportFromTS of
        /// DateTime.MaxValue is replaced by DateTime.MinValue.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection, ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            // Uses seconds precision with no zone suffix, and values are converted to UTC before
            // formatting.
            string ISO_DATE_pattern = "yyyy-MM-dd'T'HH:mm:ss";

            ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
            request.MaxResults = 100;
            if (!string.IsNullOrWhiteSpace(forOrgUnit))
            {
                // Leading and trailing slashes are removed, so "/Sales/East/" becomes
                // "Sales/East", and the same trimmed path appears in the log.
                forOrgUnit = forOrgUnit.Trim('/');
                request.OrgUnitPath = forOrgUnit;
                request.IncludeChildOrgunits = includeChildrenOUs;
            }
            request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            request.Projection = projection;
            request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
            // Treats a start of MaxValue as no lower bound by switching it to MinValue, and the
            // caller sees this change through parameters.
            if (parameters.ImportFromTS == DateTime.MaxValue)
            {
                parameters.ImportFromTS = DateTime.MinValue;
            }

            string query = _importRule.Source_Filter_2;
            if (!string.IsNullOrEmpty(query))
            {
                // Separates the rule's own filter from the clause appended below, which itself
                // starts with a space.
                query += "  ";
            }
            
            // The clauses are exclusive and are chosen in this order: new registrations only, then
            // a single device id, otherwise a last-sync range.
            if (parameters.QueryNewEntitiesOnly)
            {
                // The open-ended range "register:<start>.." selects devices registered from
                // ImportFromTS onward.
                query += " register:" + (parameters.ImportFromTS.ToUniversalTime()).ToString(ISO_DATE_pattern) + "..";
            }
            else if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
            {
                query += " id:" + parameters.ImportItemOnly;
            }
            else
            {
                // Without an end time the range stays open, as in "sync:<start>..". With an end
                // time it becomes "sync:<start>..<end>".
                query += " sync:" + (parameters.ImportFromTS.ToUniversalTime()).ToString(ISO_DATE_pattern) + "..";
                if (parameters.ImportUntilTS != DateTime.MaxValue)
                {
                    query += (parameters.ImportUntilTS.ToUniversalTime()).ToString(ISO_DATE_pattern);
                }
            }
            request.Query = query;

            string logString = "\n" + DateTime.Now + ": Querying the ChromeOS devices from the Google tenant:" + _importRule.TenantID;
            if (!string.IsNullOrEmpty(forOrgUnit))
            {
                if (includeChildrenOUs)
                {
                    logString += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                }
                else 
                {
                    logString += ", inside the OU:'" + forOrgUnit + "' only (not including children OUs)";
                }
            }
            else
            {
                logString += " from the root / and all children OUs,";
            }

            if (string.IsNullOrEmpty(query))
            {
                logString += " With NO additional query for Google, so all devices";
            }
            else
            {
                logString += " With the query for Google: '" + query + "'  (Times are UTC) ";
            }
            logString += ". Other filters might be applied after on the BRAVOVIO side.";

            _importRule.Logger.LogInformation(logString, MqEventLog.EventLogLevel.SimpleScreenMessage);

            return request;
        }

        /// <summary>
        /// Counts the devices in each OU listed in Source_Filter_1, logging and committing one
        /// count per OU. An exception in one OU is logged there and the next OU is still counted.
        /// The method returns _importRule.TotalProcessed as it stands afterwards, not a sum of the
        /// logged per-OU counts, and returns 0 if an exception reaches this level.
        /// </summary>
        public int CountDevices()
        {
            int deviceTotalCounter = 0;
            try
            {
                if (_importRule != null && _directoryService != null)
                {
                    // Each value of the multi-choice filter is an OU path counted on its own.
                    // Because every count includes child OUs, a nested OU listed next to its
                    // parent is counted in both.
                    MultiChoiceValues orgUnits = new MultiChoiceValues(_importRule.Source_Filter_1);
                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID + ". Number of OUs: " + orgUnits.Values.Count, MqEventLog.EventLogLevel.SimpleScreenMessage);
                    _importRule.CommitLog(DtoEventLogRecord.EventLogMessageType.Import, null, true);
                    foreach (var ou in orgUnits.Values)
                    {
                        CountDevicesInOU(_importRule, ou, _directoryService);
                    }
                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit", MqEventLog.EventLogLevel.SimpleScreenMessage);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.SimpleScreenMessage);
                }
                deviceTotalCounter = _importRule.TotalProcessed;
                _importRule.CommitLog(DtoEventLogRecord.EventLogMessageType.Import, null, true);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return deviceTotalCounter;
        }

        /// <summary>
        /// Pages through the BASIC projection of the OU's devices, adds up each page's count and
        /// logs the total. An empty OU counts the whole tenant from the root.
        /// </summary>
        private void CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if (directoryService != null)
                {
                    // Only TotalProcessed is read, and the other fields keep their initial values.
                    var progressTracking = new ProgressOfItemsProcessed()
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    // The BASIC projection is enough here because only the number of devices is
                    // used.
                    ChromeosdevicesResource.ListRequest request = GetDevicesRequest(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);
                    var devices = request.Execute();
                    var list = devices.Chromeosdevices;
                    // A null device list ends the loop. Otherwise paging continues while Google
                    // returns a next page token: 250 devices arrive as pages of 100, 100 and 50
                    // and add up to 250.
                    while (list != null)
                    {
                        progressTracking.TotalProcessed += list.Count;
                        if (!string.IsNullOrEmpty(devices.NextPageToken))
                        {
                            request.PageToken = devices.NextPageToken;
                            devices = request.Execute();
                            list = devices.Chromeosdevices;
                        }
                        else
                        {
                            list = null;
                        }
                    }
                    string logString = "The number of devices in Org Unit :" + orgUnit + " is: " + progressTracking.TotalProcessed;
                    importRule.Logger.LogInformation(logString, MqEventLog.EventLogLevel.SimpleScreenMessage);
                    importRule.CommitLog(DtoEventLogRecord.EventLogMessageType.Import, null, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Decides whether a failed request should be retried. It returns true only when the
        /// lower-cased exception message contains "internalservererror" or "ratelimitexceeded", so
        /// every other failure is final.
        /// </summary>
        private static bool HandleException(Exception e)
        {
            bool retry = false;
            string lowerError = e.Message.ToLower();
            if (lowerError.Contains("internalservererror") || lowerError.Contains("ratelimitexceeded"))
            {
                retry = true;
            }
            return retry;
        }


        /// <summary>
        /// Executes the request and retries only errors that HandleException accepts, waiting
        /// initialWaitBeforeRetry times the retry number between attempts. With 20 retries and 2000
        /// ms the waits are 2 s, 4 s, up to 40 s, 420 s in all, and a wait follows even the last
        /// failure. It returns default(TResponse), which is null for response classes, when retries
        /// run out, on a non-retryable error (logged here), or at once if maxRetries is zero or
        /// less. pageToken only appears in the debug log.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request,  int maxRetries, int initialWaitBeforeRetry, ImportRule importRule, string pageToken)
        {
            TResponse result = default(TResponse);
            int retry = 0;
            while (retry < maxRetries)
            {
                try
                {
                    MqEventLog.LogInformation("Sending request to Google method:" + request.MethodName + ", Int ID:" + importRule.ID + ", " + VNString.JSON_Serialize(request.RestPath) + ", Page Token:" + pageToken, MqEventLog.EventLogLevel.VerboseDebugMessage);
                    result = request.Execute();
                    // Leaves the loop on the first success, and retries happen only through the
                    // catch.
                    break;
                }
                catch (Exception ex)
                {
                    if (HandleException(ex))
                    {
                        retry++;
                        Thread.Sleep(initialWaitBeforeRetry * retry);
                    }
                    else
                    {
                        MqEventLog.LogError(ex);
                        break;
                    }
                }

            }
            return result;
        }


        /// <summary>
        /// Runs the health check across all Google integrations and sends a system notification
        /// carrying the check's log when it reports a problem. Failures while sending are only
        /// logged.
        /// </summary>
        public static void CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            try
            {
                SystemNotificationSender sns = new SystemNotificationSender(session);
                string strHtmlMessage = "";
                if (!AssetSyncIsHealthy(session, ref strHtmlMessage))
                {
                    sns.Send("Google Asset Sync May not be Active", "Please verify the synchronization of Google assets is functioning correctly in the computer:\n<Local Computer Info>" + strHtmlMessage + "\nPlease attend.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Ret means "problem found" and the method returns its negation. Any exception counts as a
        /// problem, so the alert is sent.
        /// </summary>
        private static bool AssetSyncIsHealthy(MqCensusSessionCore session, ref string log)
        {
            // Set to true by any failing check, and the method returns its negation.
            bool ret = false;
            log = "\nAnalyzing the Google integrations...";

            try
            {
                var assetsProj = session.Projects.Get(VNProject.ProjTemplate.Assets);
                // Every check below runs per integration. Disabled or missing rules are skipped,
                // so when none is enabled the result is healthy.
                foreach(int intID in session.ConfigurationItems.GetGoogleIntegrationIDs())
                {
                    var ir = ImportRuleCollection.Get(intID, session);
                    if (ir == null || !ir.Enabled)
                    {
                        continue;
                    }
                    log += "\nThe last time the integration ran was " + ir.ScheduledTask.LastRun;
                    // TimeSpan.Days counts whole days, so a last run 4 days and 23 hours ago still
                    // passes while 5 days fails. When this check fails, the remaining checks for
                    // this integration are skipped.
                    if ((DateTime.Now - ir.ScheduledTask.LastRun).Days > 4)    // 4 days without updating assets. 
                    {
                        log += "... NOT OK";
                        ret = true; // there is a problem
                    }
                    else
                    {
                        log += "...OK";

                        // These totals are the ones recorded for the last run in the integration's
                        // configuration item record.
                        int iTotalProcessed = ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                        log += "\nTotal processed last time (Configuration Item):" + iTotalProcessed;
                        int iTotalImportedSynchronized = ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2) + ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);
                        log += "\nTotal added or synchronized last time (Configuration Item):" + iTotalImportedSynchronized;

                        // The window starts at midnight four days back, while the last-run check
                        // above measures from the current time.
                        DateTime tsFrom = DateTime.Today.AddDays(-4);
                        int iTotalLinkedAssets_FromIntegration = ir.CountImportedSince_Assets(assetsProj, tsFrom);
                        log += "\nTotal imported in the assets project since " + DateTime.Today.AddDays(-4) + ":" + iTotalLinkedAssets_FromIntegration;

                        // The relative gap, in whole percent, between what the last run reported
                        // as added or synchronized and what CountImportedSince_Assets finds in the
                        // window. For example, 200 reported and 185 found gives 15*100/200 = 7,
                        // within the 10% limit, while 170 found gives 15 and is flagged. When
                        // nothing was reported, the gap stays 0 and passes.
                        int diffPer = 0;
                        if (iTotalImportedSynchronized > 0)
                        {
                            diffPer = Math.Abs((iTotalImportedSynchronized - iTotalLinkedAssets_FromIntegration) * 100 / iTotalImportedSynchronized);
                        }
                        if (diffPer < 10)
                        {
                            log += "\nThe total imported/synchronized recently in Assets matches the registered in the Configuration Item...OK";
                        }
                        else
                        {
                            log += "\nThe total imported/synchronized recently in Assets is not close to the registered imported in the Configuration Item...Not necessarily a problem.";
                            ret = true; // there is a problem
                        }

                        ConditionExpressionCollection filter1 = new ConditionExpressionCollection();
                        filter1.AndEquals(assetsProj.Fields.GetField(Asset.DtsFields.IntegrationSource), ir.ID);
                        filter1.AndEquals(assetsProj.Fields.GetField(Asset.DtsFields.State), (int)AssetBase.StateCode.Active);
                        int iTotalFound_InPlatform = assetsProj.Records.GetCount(filter1);
                        log += "\nTotal active in the assets project from this source:" + iTotalFound_InPlatform;

                        // The share, in whole percent, of active assets from this source that
                        // CountImportedSince_Assets counted in the window. For example, 170 of 200
                        // active gives 85, which is at least 80 and passes. If nothing was
                        // reported or no active asset is found, the share stays 0 and the check
                        // fails.
                        int diffPer2 = 0;
                        if (iTotalImportedSynchronized > 0 && iTotalFound_InPlatform > 0)
                        {
                            diffPer2 = Math.Abs((iTotalLinkedAssets_FromIntegration * 100 / iTotalFound_InPlatform));
                        }
                        if (diffPer2 >=80)
                        {
                            log += "\nThe % of assets synchronized recently (" + iTotalLinkedAssets_FromIntegration +") vs the total active is close...OK";
                        }
                        else
                        {
                            log += "\nThe % of assets synchronized recently (" + iTotalLinkedAssets_FromIntegration + ") vs the total active is NOT close...Not OK";
                            ret = true; // there is a problem
                        }
                        // A last run that processed nothing is flagged even when both ratios
                        // passed.
                        if (iTotalProcessed == 0)
                        {
                            log += "\nTotal processed last time: 0 ??? ... NOT OK";
                            ret = true; // there is a problem
                        }
                    }
                }
                // The log reaches the event log only when the loop completes, but the caller
                // receives it through ref either way.
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.SimpleScreenMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // An exception counts as a problem and stops the checks for any later
                // integrations.
                ret = true; // there is a problem
            }
            return !ret;
        }

        /// <summary>
        /// Suspends the Google account whose ID is the user's ExternalID by sending an update that
        /// sets only Suspended. It returns true once the call completes, and false when ExternalID
        /// is blank (Google is not called) or when the call throws.
        /// </summary>
        public bool SuspendUser(UserAccount user)
        {
            bool bRet = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {
                    var userObject = new User();
                    userObject.Suspended = true;
                    _directoryService.Users.Update(userObject, user.ExternalID).Execute();
                    bRet = true;
                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, VZ user: " + user.ID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bRet;
        }


        /// <summary>
        /// Sets _importRule.Organization to the organization whose external ID equals the tenant
        /// ID, going through LinkToOrganization when no organization carries that ID yet. It does
        /// nothing without a directory service or a tenant ID, and errors are only logged.
        /// </summary>
        public void LoadOrganization()
        {
            try
            {
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {
                    var existingOrg = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                    if (existingOrg == null)
                    {
                        LinkToOrganization(_directoryService, _importRule);
                    }
                    else
                    {
                        // Replaces the rule's organization only when it differs by ID from the one
                        // found.
                        if (_importRule.Organization == null || _importRule.Organization.ID != existingOrg.ID)
                        {
                            _importRule.Organization = existingOrg;
                        }
                    }
                    MqEventLog.LogInformation("Using organization:" + _importRule.Organization.ID + " for Google tenant " + _importRule.TenantID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Takes the domain from the Google customer, falling back to the tenant's first listed
        /// domain. It then either stamps the tenant ID as the external ID of an existing
        /// organization that uses that domain, or creates a new organization. If no domain is
        /// found, nothing is linked and the rule's organization stays as it was.
        /// </summary>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                var org = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);

                if (string.IsNullOrWhiteSpace(org.Email))
                {
                    SetOrganizationDomainFromGoogleDomains(directoryService, org, importRule.TenantID);
                }

                if (!string.IsNullOrEmpty(org.Email))
                {
                    if (!org.Email.Contains("@"))
                    {
                        // A bare domain gets an info@ prefix so that it can be matched as a member
                        // email.
                        org.Email = "info@" + org.Email;
                    }
                    var existingOrg = _session.Organizations.FindFromMemberEmail(org.Email);
                    if (existingOrg != null)
                    {
                        MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is already using the email domain " + org.Email + " but not using the external customer id (Tenant): " + importRule.TenantID + "\nUpdating the organization to have the external id for faster lookup.", MqEventLog.EventLogLevel.SimpleScreenMessage);
                        // Saving the tenant ID as the external ID lets the next LoadOrganization
                        // find this organization directly through FindWithExternalID.
                        var fValues = existingOrg.DtsRec.FieldValuesToSave();
                        fValues.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                        existingOrg.DtsRec.Update(fValues);
                        importRule.Organization = existingOrg;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + org.Email);
                        // The new organization is created from the customer data gathered above,
                        // which already carries the tenant ID as its external ID.
                        var dtsID = _session.Organizations.Create(org);
                        importRule.Organization = new OrganizationAccount(_session, dtsID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds an unsaved organization from the Google customer record. Email is the customer
        /// domain and ExternalID is the tenant ID. Name is the postal organization name, or
        /// "Organization: " plus the domain. A location is set when the country code maps to a
        /// known location short name. On an error, the fields set before it are kept and the partly
        /// filled object is still returned.
        /// </summary>
        private UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            UserAccountBase org = new UserAccountBase();
            try
            {
                var customer = directoryService.Customers.Get(customerID).Execute();
                org.Email = customer.CustomerDomain;
                org.ExternalID = customerID;
                org.Name = customer.PostalAddress.OrganizationName;
                if (string.IsNullOrEmpty(org.Name))
                {
                    org.Name = "Organization: " + org.Email;
                }
                string strCountryName = VNLocationCollection.GetCountryName(customer.PostalAddress.CountryCode);
                if (!string.IsNullOrEmpty(strCountryName))
                {
                    VNLocation loc = _session.Locations.GetByShortName(strCountryName);
                    if (loc != null)
                    {
                        org.LocationID = loc.ID;
                    }
                }
                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email + "\nExternal ID: " + org.ExternalID + "\nOrg name: " + org.Name + "\nCountry:" + strCountryName, MqEventLog.EventLogLevel.SimpleScreenMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + ex);
            }
            return org;
        }

        /// <summary>
        /// Uses the first domain returned for the customer. When the list is empty or the call
        /// fails, org.Email is left unchanged and the error is logged.
        /// </summary>
        private void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                var domains = directoryService.Domains.List(customerID).Execute();
                org.Email = domains.Domains[0].DomainName;
                MqEventLog.LogInformation("Customer domain from domains:" + org.Email, MqEventLog.EventLogLevel.SimpleScreenMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google domains:" + ex);
            }
        }
        /// <summary>
        /// Fetches the org unit at the given path only to log its details. The value returned is
        /// the path with leading and trailing slashes removed, whether or not the fetch succeeds.
        /// </summary>
        public string GetOUID(string ouName)
        {
            //The September 7, 2015 change makes getting an Org Unit ID more consistent. 
            //Now, you can send both the ID and the path (name) of an Org Unit to the API. 
            //As a consequence of this, the naming convention of Org Unit <key, value> returned in the Org Unit resource is more consistent. 
            //OrgUnitId is now the official id value. OrgUnitId was previously being returned as id. 
            //id is now a deprecated parameter from the Org Unit data object that we plan to remove soon. 
            //Please update your code to use OrgUnitId instead, as OrgUnitId has a consistent API meaning (see documentation for more details).
            try
            {
                ouName = ouName.Trim('/');
                var ou = _directoryService.Orgunits.Get(_importRule.TenantID, ouName).Execute();
                _importRule.Logger.LogInformation("OrgUnit details:" + VNString.JSON_Serialize(ou), MqEventLog.EventLogLevel.SimpleScreenMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ouName;
        }
        /// <summary>
        /// Returns the paths of every org unit below the given one. Type ALL includes deeper
        /// levels, not just direct children. Returns null when anything in the lookup throws.
        /// </summary>
        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable<string> ouChildrenNames = null;
            try
            {
                ouName = ouName.Trim('/');
                var request = _directoryService.Orgunits.List(_importRule.TenantID);
                request.Type = OrgunitsResource.ListRequest.TypeEnum.ALL;
                request.OrgUnitPath = ouName;
                var result = request.Execute().OrganizationUnits;
                // Select is deferred: Count below enumerates it once, and any enumeration by the
                // caller maps the fetched list again.
                ouChildrenNames = result.Select(x => x.OrgUnitPath);
                _importRule.Logger.LogInformation("OrgUnit [" + ouName + "] has a total of " + ouChildrenNames.Count() + " child OUs.", MqEventLog.EventLogLevel.VerboseDebugMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ouChildrenNames;
        }
    }
}
