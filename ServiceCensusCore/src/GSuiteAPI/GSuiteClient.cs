/*
 * Connects a census session to a Google Workspace tenant through the Admin Directory and Drive
 * client libraries. It imports users from mapped organizational units and groups page by page,
 * imports Chrome OS devices through GoogleAssetImporter, pushes device fields and OU moves back to
 * Google, validates Google sign-in ID tokens and clears cached credentials. Every Google call
 * starts from SessionDispatcher.Get(importRule.ID), which yields the DirectoryService for one
 * integration record, so the constructor has to run before anything else. A user import passes one
 * UserImportRule, progress object and parameters object down the whole call chain, and the item
 * limit is checked against the rule's running TotalProcessed. Most methods catch and log
 * exceptions and hand back a default result instead of throwing, and ExecuteForIntegrations
 * repeats any instance method once per configured Google integration with a new client each time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Web.Mvc;

using System.Threading.Tasks;
using System.Threading;

using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using Google.Apis;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using static Google.Apis.Auth.GoogleJsonWebSignature;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Upload;

using MqUtilsNET;
using MqCenCore;
using RecordImporter;
using VNDBUtils;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;

namespace GSuiteAPI
{
    public partial class GSuiteClient : IExternalEntityActionExecuter
    {
        /// <summary> The maximum amount of time to wait in milliseconds </summary>
        private const int MAX_WAITING = 60000;
        /// <summary>
        /// Retry count handed to GoogleConnector.ExecuteRequest, together with 2000, both for the
        /// first user page and for each following page.
        /// </summary>
        private const int MAX_RETRIES = 20;
        /// <summary>
        /// GlobalVariables key: ConfigureAuthentication writes the sign-in client ID under it and
        /// IsValidToken reads it back as the only accepted audience, so tokens are checked against
        /// whatever value was last stored.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        
        private string _importFilePath;

        public bool Simulation = false;

        /// <summary>
        /// Hands out the DirectoryService for an integration record through Get(id) and runs the
        /// interactive sign-in through OpenSession; every call into Google in this class goes
        /// through it.
        /// </summary>
        public GSessionDispatcher SessionDispatcher { get; set; }
        
        /// <summary>
        /// Stores the session and builds the dispatcher from that same session, so records and
        /// credentials come from one session; _importFilePath points at a ChromeOsDevices subfolder
        /// of the external imports folder.
        /// </summary>
        public GSuiteClient(MqCensusSessionCore session) : base()
        {
            _session = session;
            SessionDispatcher = new GSessionDispatcher(session);

            _importFilePath = System.IO.Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
        }

        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            return null;
        }

        /// <summary>
        /// Returns six fixed ChromeOsDevice records built in memory, with no directory call,
        /// covering several OU paths, blank location and user annotations, and two records that
        /// share one serial number. The DateTime.Parse calls use the current culture, so their
        /// month-first strings parse as written only where the culture reads the month first.
        /// </summary>
        private IList<ChromeOsDevice> GetChromeOsDevices_Sim()
        {
            IList<ChromeOsDevice> cs = new List<ChromeOsDevice>();
            
            ChromeOsDevice d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3455";
            d.AnnotatedLocation = "USA \\ New York \\ West Campus";
            d.AnnotatedUser = "asample@yourcompany";
            d.BootMode = "Verified";
            d.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
            d.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            d.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            d.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/3/2019");
            d.MacAddress = "d8f2ca758596";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 1, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Staff";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "0WQF91BM500339D";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3457";
            d.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
            d.AnnotatedUser = "John Davis";
            d.BootMode = "Verified";
            d.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
            d.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            d.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            d.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/3/2019");
            d.MacAddress = "d8f2ca768004";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 2, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Staff";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "0WQF91BM500910R";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3459";
            d.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
            d.AnnotatedUser = "pjackson@yourcompany";
            d.BootMode = "Verified";
            d.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
            d.ETag = "&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            d.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            d.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/13/2019");
            d.MacAddress = "489D7BD80DBA";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 3, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Lost";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "6GZUG63H88LBNTE";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3460";
            d.AnnotatedLocation = "";
            d.AnnotatedUser = "pjackson@yourcompany";
            d.BootMode = "Verified";
            d.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";
            d.ETag = "&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            d.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            d.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/13/2019");
            d.MacAddress = "F1BFA80A6BB8";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 4, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Repair";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "6GZUG63H88LBNTE";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3461";
            d.AnnotatedLocation = "";
            d.AnnotatedUser = "";
            d.BootMode = "Verified";
            d.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
            d.ETag = "&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            d.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            d.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/13/2019");
            d.MacAddress = "7B0B39DCBA98";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 5, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Retired";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "6RXSKLD4SM3Z8VG";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            d = new ChromeOsDevice();
            d.AnnotatedAssetId = "3462";
            d.AnnotatedLocation = "USA \\ New York \\ Chelsea Office \\ Ground Floor";
            d.AnnotatedUser = "";
            d.BootMode = "Verified";
            d.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
            d.ETag = "&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
            d.EthernetMacAddress = "";
            d.FirmwareVersion = "Google_Nautilus.10431.94.0";
            d.Kind = "admin#directory#chromeosdevice";
            d.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            d.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            d.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            d.LastSync = DateTime.Parse("10/13/2019");
            d.MacAddress = "77C4FBBD131E";
            d.Meid = "";
            d.Model = "Samsung Chromebook Plus (V2)";
            d.Notes = "notes 6, many notes";
            d.OrderNumber = "";
            d.OrgUnitPath = "/Staff/School1/School1 Stock";
            d.OsVersion = "76.0.3809.136";
            d.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            d.SerialNumber = "SNBK7BBY6PBCK7J";
            d.Status = "ACTIVE";
            d.SupportEndDateRaw = "02/02/2021";
            d.SupportEndDate = DateTime.Parse("02/02/2021");
            d.WillAutoRenew = true;
            cs.Add(d);

            return cs;
        }

        /// <summary>
        /// Entry point for a user import. Nothing happens for a null rule, and a rule with
        /// SyncUsers off only logs. Otherwise a UserImportRule is built with a
        /// GoogleUserDataConverter bound to the integration's DirectoryService, the organization
        /// default is registered, MaximumItems is read, and users are pulled first from every
        /// mapped OU and then from every mapped group. Both passes get the same limit, progress and
        /// parameters objects, and the limit is compared with the rule's running total, so it
        /// applies to the two passes combined.
        /// </summary>
        public void SyncUsers(ImportRule importRule)
        {
            try
            {

                // The null-conditional lets this log run before the null check; a null rule logs
                // an empty ID.
                MqEventLog.LogInformation("Getting users for integrationID ID:" + importRule?.ID, EventLogSeverity.Information);

                if (importRule != null)
                {
                    if (importRule.SyncUsers)
                    {
                        UserImportRule userImpRule = new UserImportRule(_session, importRule);
                        // SyncUsersFromListRequest replaces this converter with a fresh one before
                        // each page, so every page is converted by its own instance.
                        userImpRule.CustomConverter = new GoogleUserDataConverter(_session, importRule, SessionDispatcher.Get(importRule.ID));

                        //Default Organization name:
                        if (importRule.Organization != null)
                        {
                            // Registers the organization's ID as the default value for the user
                            // Organization field; skipped when the rule has no organization.
                            userImpRule.ImpRuleDefinition.AddDefaultValue(MqCenCore.UserAccount.DtsFields.Organization, importRule.Organization.ID.ToString());
                            MqEventLog.LogInformation("Default value for Organization ID:" + importRule.Organization.ID.ToString(), EventLogSeverity.Information);
                        }

                        // Zero or less means no limit: every later check requires the limit to be
                        // above zero before it compares.
                        int maxItems = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

                        userImpRule.ImpRuleDefinition.CommitLog(1, null, false);

                        // One progress and one parameters object serve both passes, so CurrentPage
                        // keeps counting across OUs and groups, and any ImportItemOnly value in
                        // parameters reaches every request.
                        ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed();
                        ImportProcessParameters parameters = new ImportProcessParameters();
                        SyncUsersFromOUsAndChildren(userImpRule, maxItems, progress, parameters);

                        // Runs after the OU pass. A member already imported from an OU is looked
                        // up and synced again here, because the duplicate check in
                        // SyncUsersFromGroup covers a single group only.
                        SyncUsersFromGroups(userImpRule, maxItems, progress, parameters);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + importRule.ID, MqEventLog.EventLogLevel.Level_1);

                    }
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }
        /// <summary>
        /// Reads the external OU paths from the rule's group mappings; a null list means the pass
        /// does nothing. SyncUsersFromOUAndChildren catches its own errors, so a failing OU is
        /// logged and the loop moves on to the next one, and the log is committed after each OU.
        /// </summary>
        private void SyncUsersFromOUsAndChildren(UserImportRule userImpRule, int maxItems, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                IEnumerable<String> gOUs = userImpRule.ImpRuleDefinition.MappedGroups.GetExternalOUs();
                if (gOUs != null)
                {
                    foreach (String gOU in gOUs)
                    {
                        userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Synchronizing users from OU: " + gOU, MqEventLog.EventLogLevel.Level_1);
                        SyncUsersFromOUAndChildren(userImpRule, gOU, maxItems, progress, parameters);
                        userImpRule.ImpRuleDefinition.CommitLog(1, null, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Builds a user list request filtered to the given OU path and hands it to the paging loop
        /// with the shared limit and progress.
        /// </summary>
        private void SyncUsersFromOUAndChildren(UserImportRule userImpRule, String ou, int maxItems, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                UsersResource.ListRequest request = GetUsersRequest(ou, userImpRule.ImpRuleDefinition, parameters);
                SyncUsersFromListRequest(userImpRule, request, maxItems, progress);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same pattern as the OU pass, for external group keys: each group is synced and then the
        /// log is committed. The closing message is written even when no groups are mapped.
        /// </summary>
        private void SyncUsersFromGroups(UserImportRule userImpRule, int maxItems, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                IEnumerable<String> gGroups = (userImpRule.ImpRuleDefinition.MappedGroups).GetExternalGroups();
                if (gGroups != null)
                {
                    foreach (String gGroup in gGroups)
                    {
                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting to import users from group: " + gGroup, EventLogSeverity.Information);
                        SyncUsersFromGroup(userImpRule, gGroup, maxItems, progress, parameters);
                        userImpRule.ImpRuleDefinition.CommitLog(1, null, true);
                    }
                }

                userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finished importing users from Google groups.", MqEventLog.EventLogLevel.Level_1);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Walks a group's members one page at a time. GetMemberUsers_OnePage takes the member list
        /// request by reference, so readResult carries the paging state between calls, and the loop
        /// needs both a member list and a request to run. Each email goes to SyncOneUser, which
        /// issues its own user list request filtered to that email. The walk ends when the limit is
        /// reached, when the request has no page token left, or when a following page comes back
        /// empty.
        /// </summary>
        private void SyncUsersFromGroup(UserImportRule userImpRule, string group, int maxItems, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                GoogleGroup gg = new GoogleGroup(group, SessionDispatcher.Get(userImpRule.ImpRuleDefinition.ID), userImpRule.ImpRuleDefinition);

                MembersResource.ListRequest readResult = null;
                List<String> membersProcessed = new List<string>();
                // readResult starts as null; if this first call leaves it null, the loop body
                // never runs and no member is synced.
                List<String> members = gg.GetMemberUsers_OnePage(ref readResult);
                while (members != null && readResult != null)
                {
                    foreach (String gMemberEmail in members)
                    {
                        // Checked before each member, against the total shared with the OU pass.
                        // Example: with a limit of 50 and 50 users already processed, the method
                        // returns before the next member, even in the middle of a page.
                        if (maxItems > 0 && userImpRule.ImpRuleDefinition.TotalProcessed >= maxItems)
                        {
                            return;
                        }
                        //The returned pages may repeat the same member, so each member is processed only once
                        if (!membersProcessed.Contains(gMemberEmail))
                        {
                            // The email is marked as done after the sync call returns, and
                            // SyncOneUser logs its own errors, so a member whose sync failed is
                            // not tried again within this group.
                            SyncOneUser(userImpRule, gMemberEmail, progress, parameters);
                            membersProcessed.Add(gMemberEmail);
                        }
                    }

                    // An empty PageToken on readResult ends the walk after the members just
                    // processed.
                    if (string.IsNullOrEmpty(readResult.PageToken))
                    {
                        break;
                    }

                    members = gg.GetMemberUsers_OnePage(ref readResult);
                    // A null list is left to the while condition, which then exits; an empty list
                    // exits here.
                    if (members != null && members.Count == 0)
                        break;
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }

        /// <summary>
        /// Syncs one user by email. ImportItemOnly is swapped to the email so that GetUsersRequest,
        /// given an empty OU, adds an email term, and the caller's value is put back afterwards
        /// because the same parameters object is shared with the rest of the import. The limit
        /// passed down is 0, so this call never stops on MaximumItems by itself; the group loop
        /// checks the limit before each call.
        /// </summary>
        public void SyncOneUser(UserImportRule userImpRule, string userEmail, ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                if ((userImpRule.ImpRuleDefinition != null) && userImpRule.ImpRuleDefinition.SyncUsers)
                {
                    MqEventLog.LogInformation("Getting user " + userEmail + " from the integrationID ID:" + userImpRule.ImpRuleDefinition.ID, EventLogSeverity.Information);

                    string importItem = parameters.ImportItemOnly;
                    parameters.ImportItemOnly = userEmail;
                    // An empty OU adds no orgUnitPath term, so only the rule's Filter, the archive
                    // term and the email narrow the query.
                    UsersResource.ListRequest request = GetUsersRequest("", userImpRule.ImpRuleDefinition, parameters);
                    SyncUsersFromListRequest(userImpRule, request, 0, progress);
                    parameters.ImportItemOnly = importItem;
                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + userImpRule.ImpRuleDefinition.ID, MqEventLog.EventLogLevel.Level_1);
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }
        /// <summary>
        /// Paging loop for user lists. The first page is fetched with an empty page token argument;
        /// each later page sets request.PageToken from NextPageToken and fetches again, passing
        /// that token to ExecuteRequest as well. A null result ends the loop. Each page is synced
        /// by SyncUsersList_OnePage, whose false return means the limit was hit and stops paging,
        /// and the log is committed after every page that has a successor.
        /// </summary>
        private void SyncUsersFromListRequest(UserImportRule userImpRule, UsersResource.ListRequest request, int maxToProcess, ProgressOfItemsProcessed progress)
        {
            try
            {
                Users usersList = GoogleConnector.ExecuteRequest<Users>(request, MAX_RETRIES, 2000, userImpRule.ImpRuleDefinition, "");
                while (usersList != null)
                {
                    IList<Google.Apis.Admin.Directory.directory_v1.Data.User> users = usersList.UsersValue;
                    // Recreated for every page, bound to the rule and the integration's
                    // DirectoryService.
                    userImpRule.CustomConverter = new GoogleUserDataConverter(_session, userImpRule.ImpRuleDefinition, SessionDispatcher.Get(userImpRule.ImpRuleDefinition.ID));
                    // 100 matches the MaxResults set in GetUsersRequest, so a full page holds 100
                    // users.
                    progress.PageSize = 100;
                    bool continueProcess = SyncUsersList_OnePage(userImpRule, users, maxToProcess, progress);

                    if (!continueProcess)
                        break;

                    if (!string.IsNullOrEmpty(usersList.NextPageToken))
                    {
                        userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + progress.CurrentPage + ". There are more users to sync.", MqEventLog.EventLogLevel.Level_1);
                        // Setting the token on the same request object keeps the query, customer,
                        // ordering and page size of the first page.
                        request.PageToken = usersList.NextPageToken;
                        usersList = GoogleConnector.ExecuteRequest<Users>(request, MAX_RETRIES, 2000, userImpRule.ImpRuleDefinition, request.PageToken);
                    }
                    else
                    {
                        userImpRule.ImpRuleDefinition.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + progress.CurrentPage + ". No more users", MqEventLog.EventLogLevel.Level_1);
                        usersList = null;
                        break;
                    }
                    userImpRule.ImpRuleDefinition.CommitLog(1, null, true);
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }

        /// <summary>
        /// Syncs one page into the import rule and updates progress. It returns false only when a
        /// positive limit has been reached; a null page, or an exception, leaves the result true so
        /// paging goes on. The limit is checked after the whole page is synced, so it is not exact:
        /// with a limit of 250 and full pages of 100 where each user adds one to TotalProcessed,
        /// the third page still runs in full, the total reaches 300, and only then does paging
        /// stop.
        /// </summary>
        private bool SyncUsersList_OnePage(UserImportRule userImpRule, IList<Google.Apis.Admin.Directory.directory_v1.Data.User> usersList, int maxToProcess, ProgressOfItemsProcessed progress)
        {
            bool shouldContinue = true;
            try
            {
                if (usersList != null)
                {
                    // The log is committed before the page is written, in addition to the commit
                    // the caller makes between pages.
                    userImpRule.ImpRuleDefinition.CommitLog(1, null, true);
                    userImpRule.SyncPage(usersList);

                    progress.CurrentPage = progress.CurrentPage + 1;
                    // Copied from the rule's running total after the page, so it includes users
                    // from all earlier OUs and groups of the same import.
                    progress.TotalProcessed = userImpRule.ImpRuleDefinition.TotalProcessed;

                    if (userImpRule.ImpRuleDefinition.TotalProcessed >= maxToProcess && maxToProcess > 0)
                    {
                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Exiting the import because there's a limit of " + maxToProcess, MqEventLog.EventLogLevel.Level_1);
                        shouldContinue = false;
                    }

                }
                else
                {
                    MqEventLog.LogInformation("No users list to sync.", EventLogSeverity.Information);
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return shouldContinue;
        }

        /// <summary>
        /// Device import for one rule. OU choices are refreshed first so the asset OU field holds
        /// current paths, then GoogleAssetImporter runs with the given or a new parameters object,
        /// and the import is finalized for the Devices entity type. EraseLogOnStart is forced to
        /// false on the caller's own object too, so the import does not erase the log when it
        /// starts.
        /// </summary>
        public void SyncDevices(ImportRule importRule, ImportProcessParameters parameters = null)
        {
            try
            {
                MqEventLog.LogInformation("Starting to sync devices with Google.", EventLogSeverity.Information);
                if (importRule != null)
                {
                    SyncOUs(importRule);

                    GoogleAssetImporter gImporter = new GoogleAssetImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);//No converter, the default asset converter is used
                    VNProject assetsProj = _session.OpenProject(VNProject.ProjTemplate.Asset);

                    if (parameters == null)
                    {
                        parameters = new ImportProcessParameters();
                    }
                    parameters.EraseLogOnStart = false;

                    gImporter.Import(parameters);

                    importRule.FinalizeImport((int)ImportRule.SyncEntityType.Devices);
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }

        /// <summary>
        /// Reads the ID token from the "credential" value of the request (Params merges query
        /// string, form, cookies and server variables) and validates it through the string
        /// overload.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(System.Web.HttpRequestBase request)
        {
            ///**https://developers.google.com/identity/protocols/OpenIDConnect#validatinganidtoken
            string credential = request.Params["credential"].IfNull();
            return GetLogonInfo(credential);
        }

        /// <summary>
        /// Turns a Google ID token into logon info. An invalid, timed-out or failing token returns
        /// the freshly constructed ExternalLogonInfo unfilled rather than null, so callers have to
        /// check its fields. A valid token fills name, email, picture and the token subject as
        /// ExternalID, marks the account as Google-authenticated and places it in the built-in
        /// Employees group. Only whether a token arrived is logged, not the token itself.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(string token)
        {
            ExternalLogonInfo logonInfo = new ExternalLogonInfo();
            try
            {
                //you need to add dependency to Google.Apis.Auth package - Payload data is located there
                MqEventLog.LogInformation("GetLogonInfo. token received:" + !string.IsNullOrEmpty(token), EventLogSeverity.Information);
                Payload payload = null;
                if (IsValidToken(token, ref payload))
                {
                    //We got a token back, override the login window's
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + payload.Subject, EventLogSeverity.Information);
                    logonInfo.UserName = payload.Email;
                    logonInfo.UserAccount.UserName = logonInfo.UserName;
                    logonInfo.UserAccount.Email = payload.Email;
                    logonInfo.UserAccount.FirstName = payload.GivenName;
                    logonInfo.UserAccount.LastName = payload.FamilyName;
                    logonInfo.UserAccount.PictureURL = payload.Picture;
                    logonInfo.UserAccount.ExternalID = payload.Subject;
                    logonInfo.UserAccount.Authentication = (int)UserAccount.AuthenticationSource.Google;
                    logonInfo.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return logonInfo;
        }

        /// <summary>
        /// Validates the token through GoogleJsonWebSignature.ValidateAsync with the client ID
        /// stored by ConfigureAuthentication as the required audience, blocking for up to
        /// MAX_WAITING (60 000 ms). A timeout returns false and leaves payload unchanged. A
        /// rejected token faults the task, Wait rethrows that wrapped in an AggregateException, and
        /// the catch logs it and returns false.
        /// </summary>
        public static bool IsValidToken(string token, ref Payload payload)
        {
            bool isValid = false;
            try
            {
                ValidationSettings settings = new ValidationSettings()
                {
                    Audience = new List<string>() { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) }
                };

                Task<Payload> validationTask = GoogleJsonWebSignature.ValidateAsync(token, settings);
                if (validationTask.Wait(MAX_WAITING))
                {
                    // Reached only after Wait returned true, so Result no longer blocks here.
                    MqEventLog.LogInformation("token validated with result:" + validationTask.Result.ToString());
                    payload = validationTask.Result;
                    isValid = true;
                }
                else
                {
                    //Time Out - waited for more than the maximum
                    isValid = false;
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return isValid;
        }

        /// <summary>
        /// Moves a device in Google only when its asset record is in the active Google devices
        /// system query; the record's ExternalID is used as the Google device ID. Any other record
        /// returns false without a call.
        /// </summary>
        public bool UpdateOU(DtsRecord asset, string newOU, ImportRule importRule)
        {
            bool result = false;
            VNQuery activeDevice = asset.Project.Queries.Get(VNProject.SystemQuery.DevicesGoogle_Active);
            if (asset.InQuery(activeDevice))
            {
                string deviceID = asset.GetFieldValueS(Asset.DtsFields.ExternalID);
                result = UpdateOU(deviceID, newOU, importRule);
            }
            return result;
        }
        /// <summary>
        /// Sends a move-to-OU request for a single device under the rule's tenant. Success is read
        /// from the string the request returns: empty means moved, and anything else is logged as
        /// the error and gives false. A null rule, or an exception, also gives false.
        /// </summary>
        public bool UpdateOU(string deviceID, string newOU, ImportRule importRule)
        {
            bool result = false;
            MqEventLog.LogInformation("Directory Service opened, moving device:" + deviceID + " to OU:" + newOU, EventLogSeverity.Information);
            try
            {
                if (importRule != null)
                {
                    ChromeOsMoveDevicesToOu request = new ChromeOsMoveDevicesToOu();
                    request.DeviceIds = new string[] { deviceID };
                    Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.MoveDevicesToOuRequest moveRequest = SessionDispatcher.Get(importRule.ID).Chromeosdevices.MoveDevicesToOu(request, importRule.TenantID, newOU);
                    string responseResult = moveRequest.Execute();

                    if (string.IsNullOrEmpty(responseResult))
                    {
                        result = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + responseResult);
                    }
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return result;
        }

        /// <summary>
        /// Refreshes the choice list of the asset OU field from the tenant's organizational units,
        /// at most once every 24 hours. Example: if the latest import was 23.5 hours ago nothing
        /// happens; at 24 hours or more every OU of the tenant is listed and its path is added to
        /// the choice table.
        /// </summary>
        public void SyncOUs(ImportRule importRule)
        {
            try
            {
                if (importRule != null)
                {
                    //  * first time - integration record itself
                    //  * Then every day or on the settings menu or a link on the UI someone might want to force a refresh

                    Field staffOUFld_SiteRecord = _session.Projects.Get(VNProject.ProjTemplate.Asset).Fields.GetField(Asset.DtsFields.Organizational_Unit);
                    ChoiceTable ouChoices = staffOUFld_SiteRecord.ChoiceValues;
                    // The 24-hour check compares this timestamp with DateTime.Now, the local
                    // clock.
                    DateTime latestImport = ouChoices.GetLatestImportedTS();

                    //Obtain the list of OUs:
                    // for non-student - only do this if the last import is older than 24 hrs
                    if ((DateTime.Now - latestImport).TotalHours >= 24)
                    {
                        importRule.Logger.LogInformation("Starting to synchronize OUs for tenant ID:" + importRule.TenantID + " at " + DateTime.Now, EventLogSeverity.Information);

                        Google.Apis.Admin.Directory.directory_v1.OrgunitsResource.ListRequest orgUnitsList = SessionDispatcher.Get(importRule.ID).Orgunits.List(importRule.TenantID);
                        // All asks for every OU in the tenant rather than only the top level, so
                        // nested paths also become choices.
                        orgUnitsList.Type = Google.Apis.Admin.Directory.directory_v1.OrgunitsResource.ListRequest.TypeEnum.All;
                        // A response without an OrganizationUnits list makes the Select below
                        // throw, and that is logged like any other failure.
                        IList<Google.Apis.Admin.Directory.directory_v1.Data.OrgUnit> ous = orgUnitsList.Execute().OrganizationUnits;
                        IEnumerable<String> Choices = ous.Select(x => x.OrgUnitPath);
                        ouChoices.AddChoicesToDB(Choices, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Copies the Google sign-in setting into GlobalVariables as an int under the setting's own
        /// name. When it is Yes, it stores the ClientID of the first GSuite stored-credentials
        /// import rule under GLOBAL_GOOGLE_CLIENTID, which IsValidToken uses as the audience. The
        /// client ID is written only on the Yes branch and only when such a rule is found, so this
        /// has to run before tokens are validated.
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                YesNo.Values enabled = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.AuthenticationViaGoogle);
                MqEventLog.LogInformation("Initializing Authentication in VIZOR via Google. Should enable?:" + enabled, EventLogSeverity.Information);
                GlobalVariables.Set(ConfigurationItemManager.Setting.AuthenticationViaGoogle.ToString(), (int)enabled);
                if (enabled == YesNo.Values.Yes)
                {
                    ImportRule integrationRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Stored_Credentials, ImportRule.SourceSystemType.GSuite, _session);
                    if (integrationRule != null)
                    {
                        MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + integrationRule.ClientID, EventLogSeverity.Information);
                        GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, integrationRule.ClientID);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Clear cached security, and re-initialize
        /// </summary>
        /// <param name="integrationRecID"></param>
        public void Reset(int integrationRecID)
        {
            try
            {
                ClearCachedSecurity(integrationRecID);
                ConfigureAuthentication();
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }
        /// <summary>
        /// Clears the stored token for one integration. The data store is taken from the cached
        /// sign-in flow when there is one, otherwise a new GSuiteDataStore is made for the record
        /// ID; its token is then cleared and the cached flow data for the record is removed.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID)
        {
            GSuiteDataStore ds = null;
            try
            {
                if (AuthResources.GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata flow = AuthResources.GetFlowData(integrationRecID, "", "");
                    if (flow != null)
                    {
                        // The cast expects the flow's store to be a GSuiteDataStore; any other
                        // type throws InvalidCastException, which is caught and logged, and the
                        // flow data is then not removed.
                        ds = (GSuiteDataStore)flow.Flow.DataStore;
                    }
                }
                if (ds == null)
                {
                    ds = new GSuiteDataStore(integrationRecID);
                }

                if (ds != null)
                {
                    ds.ClearToken();
                }
                AuthResources.ClearFlowData(integrationRecID);
                MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID, EventLogSeverity.Information);
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }

        /// <summary>
        /// Builds the user list request for one integration: admin view, the tenant as customer,
        /// 100 per page, ordered by given name, full projection. The query joins, with single
        /// spaces, the rule's Filter field, the fixed isArchived=false term, an orgUnitPath term
        /// when an OU is given and an email term when ImportItemOnly is set. If building fails, the
        /// error is logged and the request is returned as far as it got, or null.
        /// </summary>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportRule importRule, ImportProcessParameters parameters)
        {
            UsersResource.ListRequest request = null;
            string query = "";
            string log = DateTime.Now + ": Querying users from the Google tenant:" + importRule.TenantID;

            try
            {
                request = SessionDispatcher.Get(importRule.ID).Users.List();
                request.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                request.Customer = importRule.TenantID;

                request.MaxResults = 100;
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.GivenName;
                request.Projection = UsersResource.ListRequest.ProjectionEnum.Full;

                //1st level leveraging ConfigurationItem.DtsFields.Filter: https://developers.google.com/admin-sdk/directory/v1/search-operators
                query = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!string.IsNullOrEmpty(query)) {
                    query += " ";
                }
                query += "isArchived=false";

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Trailing slashes are dropped before quoting: OU "/Staff/School1/" with an
                    // empty Filter and no ImportItemOnly yields isArchived=false followed by
                    // orgUnitPath= and /Staff/School1 wrapped by VNString.SurroundSingleQuote.
                    forOrgUnit = forOrgUnit.TrimEnd('/');
                    query += " " + "orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }

                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))//There's a filter, likely a search for one person only
                {
                    // The email is appended unquoted: a Filter of X, no OU and an ImportItemOnly
                    // email give "X isArchived=false email=" followed by that email.
                    query += " email=" + parameters.ImportItemOnly;
                }
                request.Query = query;
                log = log + ", With the query for Google: '" + query + "'  (Times are UTC). Other filters might be applied after on the VIZOR side.";

                importRule.Logger.LogInformation(log, MqEventLog.EventLogLevel.Level_1);
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return request;
        }

        /// <summary>
        /// Returns the LostOU field of the rule's configuration record, or an empty string when
        /// reading it throws.
        /// </summary>
        public string LostOU(ImportRule importRule)
        {
            string result = "";
            try
            {
                result = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return result;
        }

        /// <summary>
        /// Pushes local changes of one asset to its Chrome OS device in Google. The asset record is
        /// loaded by ID and must be in the active Google devices query. Its IntegrationSource field
        /// picks both the import rule and the DirectoryService. The device is converted by
        /// GoogleDevice.ConvertToDeviceToUpdateInGoogle and sent as an update under the rule's
        /// tenant, and a non-null response counts as success. A missing record, an inactive device
        /// or a missing rule gives false with no call.
        /// </summary>
        public bool UpdateDevice(AssetRequest asset)
        {
            bool result = false;
            MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID, EventLogSeverity.Information);
            try
            {

                VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.Asset);

                DtsRecord assetRec = assetsProj.Records.GetRecord(asset.ID, false);
                if (assetRec != null)
                {
                    int importedFromIntegrationInt = assetRec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    VNQuery deviceActiveQuery = assetsProj.Queries.Get(VNProject.SystemQuery.DevicesGoogle_Active);
                    if (assetRec.InQuery(deviceActiveQuery))
                    {
                        ImportRule impRule = ImportRuleCollection.Get(importedFromIntegrationInt, _session);
                        if (impRule != null)
                        {
                            Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevice gDeviceToUpdate = GoogleDevice.ConvertToDeviceToUpdateInGoogle(asset, impRule, _session);
                            Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.UpdateRequest request = SessionDispatcher.Get(importedFromIntegrationInt).Chromeosdevices.Update(gDeviceToUpdate, impRule.TenantID, gDeviceToUpdate.DeviceId);
                            gDeviceToUpdate = request.Execute();
                            if (gDeviceToUpdate != null)
                            {
                                result = true;
                            }
                            else
                            {
                                MqEventLog.LogError("Updating device failed");
                            }
                        }
                    }


                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return result;
        }

        /// <summary>
        /// Runs pending device actions for every Google integration that has an import rule, with a
        /// new GoogleDeviceActionExecuter each time and the current request URL passed along. The
        /// single catch wraps the whole loop, so an exception skips the remaining integrations.
        /// </summary>
        public bool ExecutePendingActions(Controller controller)
        {
            bool result = false;
            try
            {
                VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.Asset);

                int[] integrationIDs = _session.ConfigurationItems.GetGoogleIntegrationIDs();
                foreach (int integrationID in integrationIDs)
                {
                    ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                    if (importRule != null)
                    {
                        var executer = new GoogleDeviceActionExecuter(this, _session);
                        executer.ExecutePendingActions(controller.Request.Url, importRule, assetsProj);
                    }
                }
            }
            catch (Exception err) {
                MqEventLog.LogError(err);
            }
            return result;
        }

        /// <summary>
        /// Uploads a local file to Google Drive with the integration's credentials: a DriveService
        /// is built from the DirectoryService's HttpClientInitializer and application name, the
        /// file name becomes the Drive name, and a parent folder is set only when an ID is given.
        /// Because the method is async void, the caller regains control at the first incomplete
        /// await and can't wait for the upload or see its outcome; results and errors go only to
        /// the event log. A missing source file does nothing and logs nothing.
        /// </summary>
        public async void UploadFile(ImportRule importRule, string sourceFilePath, string gParentFolderID)
        {
            string log = "Uploading file " + sourceFilePath + " to Google folder: " + gParentFolderID;
            try
            {
                if (System.IO.File.Exists(sourceFilePath))
                {
                    DirectoryService dirService = SessionDispatcher.Get(importRule.ID);
                    var driveService = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = dirService.HttpClientInitializer,
                        ApplicationName = dirService.ApplicationName,
                    });

                    var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                    {
                        Name = Path.GetFileName(sourceFilePath)
                    };
                    if (!string.IsNullOrWhiteSpace(gParentFolderID))
                    {
                        fileMetadata.Parents = new List<string>() { gParentFolderID };
                    }

                    string uploadedFileId;
                    using (var fsSource = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // Created with an empty content type; Fields "*" asks Drive to return
                        // every field of the created file, so ResponseBody carries its ID.
                        var request = driveService.Files.Create(fileMetadata, fsSource, "");
                        request.Fields = "*";
                        IUploadProgress progress = await request.UploadAsync(CancellationToken.None);
                        // A failed upload is logged with its exception message; the ID read below
                        // goes through a null-conditional, so an absent ResponseBody leaves it
                        // null.
                        if (progress.Status == UploadStatus.Failed)
                        {
                            MqEventLog.LogError(log + "\n" + progress.Exception.Message);
                        }
                        uploadedFileId = request.ResponseBody?.Id;
                    }
                    driveService.Dispose();
                    log = log + "Uploaded file.Id" + uploadedFileId;
                    MqEventLog.LogInformation(log, EventLogSeverity.Critical);
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }

        /// <summary>
        /// Lists rather than downloads: it reads one page of at most 10 Drive files visible to the
        /// integration's credentials, asking only for id, name and the next page token, and writes
        /// their names and IDs into a single log entry. There is no catch here, so a failed call
        /// propagates to the caller.
        /// </summary>
        public void DownloadFiles(ImportRule importRule)
        {
            DirectoryService dirService = SessionDispatcher.Get(importRule.ID);
            var driveService = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = dirService.HttpClientInitializer,
                ApplicationName = dirService.ApplicationName,
            });

            // Define parameters of request.
            FilesResource.ListRequest listRequest = driveService.Files.List();
            listRequest.PageSize = 10;
            listRequest.Fields = "nextPageToken, files(id, name)";

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = listRequest.Execute().Files;
            string log = "Files:";
            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    log = log + file.Name + " " + file.Id;
                }
            }
            else
            {
                log = log + "No files found.";
            }
            driveService.Dispose();
            MqEventLog.LogInformation(log, EventLogSeverity.Critical);
        }


        /// <summary>
        /// Hands the update of devices in Google to GoogleAssetImporter, passing this client along;
        /// a null rule does nothing.
        /// </summary>
        public void UpdateDevicesInGoogle(ImportRule importRule)
        {
            try
            {
                if (importRule != null)
                {
                    GoogleAssetImporter gImporter = new GoogleAssetImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);//No converter, asset converter is used instead
                    gImporter.UpdateDevicesInGoogle(this);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Opens an interactive Google session for the integration an asset was imported from. The
        /// response starts as a failure redirecting to the NotEnabled page and is replaced only
        /// when SessionDispatcher.OpenSession finishes within MAX_WAITING; a timeout or an
        /// exception returns that default. The out values are set as far as the steps got, so asset
        /// can be filled while importRule is still null.
        /// </summary>
        internal StandardResponse OpenSession(int assetID, out ImportRule importRule, out Asset asset, Controller controller)
        {
            importRule = null;
            asset = null;
            StandardResponse response = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            try
            {
                asset=new Asset(_session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetRecord(assetID,false));

                int integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                importRule = ImportRuleCollection.Get(integrationID, _session);
                Task<StandardResponse> taskAuth = SessionDispatcher.OpenSession(importRule, controller);
                if (taskAuth.Wait(MAX_WAITING))
                {
                    response = taskAuth.Result;
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            return response;
        }
        
        /// <summary>
        /// Re-imports one device from Google, matched by serial number through ImportItemOnly. A
        /// blank serial on the passed asset is first filled from the full asset record, which
        /// changes the caller's object, and EraseLogOnStart false keeps the rule's existing log.
        /// </summary>
        public void SyncDevice(AssetBase asset, ImportRule importRule)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(asset.SerialNumber))
                {
                    Asset fullAsset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Asset), asset.ID);
                    asset.SerialNumber = fullAsset.SerialNumber;
                }

                importRule.Logger.LogInformation("Synchronizing with Google: asset " + asset.ID + " with SN:" + asset.SerialNumber, MqEventLog.EventLogLevel.Level_1);
                GoogleAssetImporter gImporter = new GoogleAssetImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);//No converter, default converter is used for Asset
                ImportProcessParameters parameters = new ImportProcessParameters() { ImportItemOnly = asset.SerialNumber, EraseLogOnStart = false };
                gImporter.Import(parameters);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void SyncDevicesWithRecentLogons(DateTime syncWithLogonsFrom)
        {
        }
        /// <summary>
        /// Entry point to boostrap and make calls to GSuite on behalf of a connector instance user
        /// </summary>
        private void Execute(int onlyIntegrationRecID, int[] fieldsToSync, params ImportRule.ImportEntityType[] syncEntities)
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                // Logon details come from the service logon file, and nothing else runs unless the
                // trusted session opens with them.
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "CONNECTOR_PASSWORD_PLACEHOLDER"))
                {
                    int[] integrationRecIds;
                    //Process for specific integration ID or for all integrations
                    if (onlyIntegrationRecID == 0)
                        integrationRecIds = session.ConfigurationItems.GetGoogleIntegrationIDs();
                    else
                        integrationRecIds = new int[] { onlyIntegrationRecID };

                    foreach (int integrationRecID in integrationRecIds)
                    {
                        foreach (ImportRule.ImportEntityType entToSync in syncEntities)
                        {
                            new GSuiteClient(session);

                            ImportRule impRule = ImportRuleCollection.Get(integrationRecID, session);
                        }//end of loop through entities
                    }//end of all integration rule records
                }
            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
            finally
            {
                // The session is closed even when the trusted sign-in fails or an exception is thrown.
                session.CloseSession();
            }
        }
        /// <summary>
        /// Runs one GSuiteClient instance method for every configured Google integration. Nothing
        /// happens when there are no integration IDs or when the lambda body is not a method call.
        /// Exceptions thrown inside the method arrive wrapped in a TargetInvocationException, and a
        /// wrong argument count throws TargetParameterCountException; both are logged per
        /// integration. Invoke doesn't fill optional parameters, so a call to SyncDevices needs its
        /// second value, such as null, in parameters.
        /// </summary>
        public static void ExecuteForIntegrations(MqCensusSessionCore session, Expression<Action<GSuiteClient>> expression, params object[] parameters)
        {
            int count = 0;
            int[] integrationRecIds = session.ConfigurationItems.GetGoogleIntegrationIDs();
            if (integrationRecIds != null)
            {
                // Only the method is taken from the lambda. Its written arguments and target are
                // ignored, and the parameters array is passed instead, so it must match the
                // method's signature (after the import rule, for a method that takes one first).
                MethodCallExpression outermostExpression = expression.Body as MethodCallExpression;
                if (outermostExpression != null)
                {
                    MethodInfo method = outermostExpression.Method;
                    if (method != null)
                    {
                        foreach (int integrationRecID in integrationRecIds)
                        {
                            // A fresh client is built for each integration, and a method whose first
                            // parameter is an import rule gets the integration's rule ahead of the
                            // parameters.
                            GSuiteClient gClient = new GSuiteClient(session);
                            // Example: for c => c.SyncUsers(null) with no parameters, args becomes
                            // just the integration's rule; for c => c.SyncDevice(a, r) the first
                            // parameter is AssetBase, so parameters must hold an asset and a rule,
                            // used unchanged for every integration.
                            object[] args = method.GetParameters().FirstOrDefault()?.ParameterType == typeof(ImportRule) ? new object[] { ImportRuleCollection.Get(integrationRecID, session) }.Concat(parameters).ToArray() : parameters;
                            // A failure is logged and the remaining integrations still run.
                            try
                            {
                                method.Invoke(gClient, args);
                            }
                            catch (Exception ex)
                            {
                                MqEventLog.LogError(ex);
                            }

                            count++;
                        }
                    }
                }
            }
        }
    }
}
