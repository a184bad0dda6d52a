/*
 * Runs the service's periodic maintenance pass. ExecuteAll opens one trusted session, runs a fixed
 * sequence of import, sync, maintenance and cleanup steps against it, and closes it in a finally
 * block. A static flag skips a pass while an earlier one is still marked as running. Many steps
 * catch their own errors so that one failing integration does not stop the rest. The two Excel
 * imports instead open their own session on a pool thread and block until they finish. Several
 * steps check a ScheduledTask from settings and call FinishRun after running, so the schedules
 * decide which steps do work in a given pass.
 */
using System;
using System.IO;
using System.Reflection;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using VNDBUtils;
using System.Threading.Tasks;
using MqHRITActionExec;

namespace RalmeVik
{
    class ServiceTasksExecuter
    {
        /// <summary>
        /// Static, so every instance shares it. It is set before the pass and cleared either at the
        /// end or in the outer catch, so a pass that throws does not block later calls.
        /// </summary>
        private static bool _isRunning = false;

        /// <summary>
        /// The step order is fixed. Each step receives the same open session, except the Excel
        /// imports, which open their own.
        /// </summary>
        public void ExecuteAll()
        {
            try
            {
                //Execute Only when its not running
                if (!_isRunning)
                {
                    // The flag is set before anything else runs, including the setup tasks, so an
                    // overlapping call is turned away for the whole pass.
                    _isRunning = true;
                    MqEventLog.LogInformation("Start ExecuteAll. Running Application Setup Tasks");

                    RunApplicationSetupTasks();

                    MqCensusSessionCore session = new MqCensusSessionCore();
                    // Credentials come from the service logon info file. The Excel import methods
                    // read the same file again for their separate sessions.
                    var loginInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    try
                    {
                        // Every step below runs only if the trusted session opens. Otherwise the
                        // pass closes the session and ends.
                        if (session.OpenTrustedSession(loginInfo.User, loginInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                        {
                            MqEventLog.LogInformation("Removing Expired Logon Tokens");
                            RemoveExpiredLogonTokens(session);

                            MqEventLog.LogInformation("Importing from JAMF");
                            ImportJAMF(session);
                            MqEventLog.LogInformation("Importing from PowerSchool");
                            ImportPowerSchoolUsers(session);

                            MqEventLog.LogInformation("Importing users from Excel");
                            ImportExcelUsers();
                            MqEventLog.LogInformation("Importing assets from Excel");
                            ImportExcelAssets();

                            MqEventLog.LogInformation("Running the SCCM Imports");
                            // Each of these calls builds the connector by reflection. It exports
                            // and imports only when that connector's configuration record is
                            // enabled, and it catches its own errors.
                            BaseExtConnectorManager.ExecuteImportTasks<SCCMConnectorManager>(session);

                            MqEventLog.LogInformation("Running the Fabrikam Discovery Imports");
                            BaseExtConnectorManager.ExecuteImportTasks<VecDiscoveryConnectorManager>(session);

                            MqEventLog.LogInformation("Running the SolarWinds Imports");
                            BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(session);                        

                            //Perform GGF sync
                            MqEventLog.LogInformation("Running the Google Sync");
                            SyncGoogle(session);

                            MqEventLog.LogInformation("Running the Asset Maintenance Tasks");
                            // AssetsMaintenance, RefreshOauth2Token, Locations.Import,
                            // RemoveSampleData, the two scheduled tasks, web view generation and
                            // UserMaintenanceTasks have no catch at this level. An exception in
                            // one of them skips every later step. The finally block closes the
                            // session and the outer catch logs the error and clears the flag.
                            this.AssetsMaintenance(session);

                            MqEventLog.LogInformation("Running Cross Project Tasks");
                            CrossProjectTasks(session);

                            MqEventLog.LogInformation("Refreshing Oauth2 Tokens");
                            this.RefreshOauth2Token(session);

                            //Perform Azure Sync
                            MqEventLog.LogInformation("Running the Azure Sync");
                            SyncAzure(session);

                            MqEventLog.LogInformation("Importing Locations");
                            session.Locations.Import();

                            MqEventLog.LogInformation("Removing Sample Data");
                            RemoveSampleData(session);

                            // The Setup project is fetched once and reused for both
                            // interval-driven tasks below.
                            var setupProj = session.Projects.Get(VNProject.ProjTemplate.Setup);
                            ScheduledTask schedTask;

                            // The enabled state is first derived from the configured interval.
                            // Then ExecuteSWDisc is handed to ExecuteIfTimeToRun, which decides
                            // from the schedule whether to call it.
                            schedTask = new ScheduledTask(setupProj, ConfigurationItem.RecordIDs.Software_Discovery_Scanner_Interval);
                            schedTask.SetEnabledFromInterval();
                            schedTask.ExecuteIfTimeToRun(ExecuteSWDisc);

                            schedTask = new ScheduledTask(setupProj, ConfigurationItem.RecordIDs.Actions_Execution_Interval);
                            schedTask.SetEnabledFromInterval();
                            schedTask.ExecuteIfTimeToRun(ExecuteActions);

                            MqEventLog.LogInformation("Auto Generating Web Views");
                            new WebViewGenerator(session).GeneratePending();

                            MqEventLog.LogInformation("Running the User Maintenance Tasks");
                            this.UserMaintenanceTasks(session);
                        }
                    }
                    finally
                    {
                        // Called whether or not the open succeeded, and when a step throws.
                        session.CloseSession();
                    }

                    // Reached only when no exception escapes; otherwise the outer catch clears the
                    // flag.
                    _isRunning = false;
                    MqEventLog.LogInformation("End RalmeVik.ExecuteAll", MqEventLog.EventLogLevel.Verbose);
                }
                else
                {
                    MqEventLog.LogInformation("RalmeVik - Not running this time since it's already running", MqEventLog.EventLogLevel.Verbose);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                _isRunning = false;
            }
        }

        /// <summary>
        /// Selects every Setup record whose RefreshToken field is not null and constructs an Oauth2
        /// object for each ID. The objects are not kept, so any refresh work happens during
        /// construction. A null or empty ID list does nothing, and this method has no catch of its
        /// own.
        /// </summary>
        private void RefreshOauth2Token(MqCensusSessionCore session)
        {
            SQLStatementBuilder stmt = new SQLStatementBuilder();
            stmt.AddCondition_IsNotNull(ConfigurationItem.DtsFields.RefreshToken);

            var settingsIDs = session.Projects.Get(VNProject.ProjTemplate.Setup).Records.GetIDs(stmt);

            if (settingsIDs != null)
            {
                if (settingsIDs.Length > 0)
                {
                    foreach (var settingID in settingsIDs)
                    {
                        new Oauth2(settingID, session);
                    }
                }
            }
        }

        private void RunApplicationSetupTasks()
        {
            try
            {
                // The parameters mark this run as coming from the periodic task. A failure is
                // logged and the pass continues.
                new ApplicationSetup().Setup(new SetupParams() { ExecutedFromDailyTask = true });
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// Errors are logged and do not stop the pass.
        /// </summary>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                new PowerSchoolConnector().ImportUsers(session);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void ImportExcelUsers()
        {
            try
            {
                // Runs on a pool thread with a fresh session, and Wait blocks the calling thread
                // until it ends. An exception inside reaches Wait as an AggregateException, which
                // the catch below logs.
                Task.Run(() =>
                    {
                        MqCensusSessionCore session = new MqCensusSessionCore();
                        var loginInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        try
                        {
                            // Nothing is imported if the session fails to open, but the finally
                            // still closes it.
                            if (session.OpenTrustedSession(loginInfo.User, loginInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                            {
                                var imp = new ExcelImporter(session);
                                imp.ImportUsers();
                            }
                        }
                        finally
                        {
                            session.CloseSession();
                        }
                    }
                ).Wait();
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void ImportExcelAssets()
        {
            try
            {
                // Same pattern as ImportExcelUsers: a separate session on a pool thread, waited on
                // synchronously, then closed in finally.
                Task.Run(() =>
                    {
                        MqCensusSessionCore session = new MqCensusSessionCore();
                        var loginInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                        try
                        {
                            if (session.OpenTrustedSession(loginInfo.User, loginInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                            {
                                var imp = new ExcelImporter(session);
                                imp.ImportAssets(false);
                            }
                        }
                        finally
                        {
                            session.CloseSession();
                        }
                    }
                ).Wait();
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void ImportJAMF(MqCensusSessionCore session)
        {
            try
            {
                var jamfImporter = new JAMFImporter(session);
                // SyncAll runs only when the importer reports that it is enabled.
                if (jamfImporter.IsEnabled)
                {
                    jamfImporter.SyncAll();
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void SyncGoogle(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    var gConnector = new GoogleConnectorManager(session);
                    // Pending web API actions for Google are run only after Sync, and only when
                    // the connector is enabled.
                    if (gConnector.IsEnabled)
                    {
                        gConnector.Sync();
                        new VIZORWebAPIClient(session).ExecutePendingActions(VIZORWebAPIClient.Service.Google);
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void SyncAzure(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    // Azure sync has no enabled check at this level; a null session skips it.
                    new AzureImporter(session).Sync();
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            // Delegates to CreateMoneyTransactions, which catches its own errors.
            CreateMoneyTransactions(session);
        }

        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                if(session != null)
                {
                    var txMgr = new MoneyTransactionMonitor();
                    txMgr.Process(session);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        private void UpdateAssetsFromTickets(MqCensusSessionCore session)
        {
            try
            {

            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// Runs in this order: asset type costs, installation reconciliation (scheduled, catches
        /// its own errors), warranty updates, scheduled depreciation, then organizational unit
        /// tasks. Only ReconcileInstallations catches errors. An exception from any other step ends
        /// this method and reaches ExecuteAll.
        /// </summary>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            new AssetMaintenance(session).SetAssetTypeCost();
            this.ReconcileInstallations(session);
            new WarrantyInfoUpdater(session.Projects.Get(VNProject.ProjTemplate.Assets)).Update();

            ScheduledTask schedTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Asset_Depreciation_Calculation);
            // FinishRun is reached only after Calculate returns. If the calculation throws, the
            // task stays due and the exception propagates.
            if (schedTask.IsTimeToRun())
            {
                var depCals = new DepreciationCalculator(session);
                depCals.Calculate();
                schedTask.FinishRun();
            }

            // Runs on every pass, regardless of any schedule.
            new OrganizationalUnitCollection(session).ExecuteAssetMaintenanceTasks();
        }

        /// <summary>
        /// Runs the not-seen-recently check first. Organization KPIs are updated only for the
        /// Complete edition or when the StudentViewModuleRT option is present.
        /// </summary>
        private void UserMaintenanceTasks(MqCensusSessionCore session)
        {
            Users_Change_Status_To(session);
            if (session.Edition.Edition == VIZOREdition.EditionEnum.Complete || session.Edition.Options.Contains((int)VIZOREdition.OptionsEnum.StudentViewModuleRT))
            {
                session.Organizations.UpdateKPIs();
            }
        }


        /// <summary>
        /// Runs only when its scheduled task is due. It marks users who have not been seen
        /// recently, using a day threshold and a target state taken from settings.
        /// </summary>
        private void Users_Change_Status_To(MqCensusSessionCore session)
        {
            ScheduledTask schedTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Users_Not_Seen_Recently_Action);
            if (schedTask.IsTimeToRun())
            {
                try
                {
                    MqEventLog.LogInformation("Checking User accounts not seen recently", MqEventLog.EventLogLevel.Debug);
                    var projUsers = session.OpenProject(VNProject.ProjTemplate.Users);

                    // Day threshold from settings, converted by IfNullL before the positive check
                    // below.
                    int iCantDays = MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.No_Users_Seen_After_this_Days));
                    // The target state is a field on the same configuration record that owns the
                    // schedule.
                    UserAccount.State eState = (UserAccount.State)session.Projects.Get(VNProject.ProjTemplate.Setup).Records.GetRecord((int)ConfigurationItem.RecordIDs.Users_Not_Seen_Recently_Action, autoGetNonSysFields: false).GetFieldValueL(ConfigurationItem.DtsFields.Change_the_Status_of_the_User_to);

                    // Both values must be positive. For example, 30 days with a non-zero state
                    // runs the check, while a threshold of 0 or a state of 0 turns it off for this
                    // run.
                    if (iCantDays > 0 && eState > 0)
                    {
                        // Candidates are users that have been imported (Last_Imported_Date set)
                        // and have an ExternalID but no PowerSchool external ID. Only the ID, last
                        // import date, needs-attention flag and state columns are loaded.
                        var stmt = new SQLStatementBuilder();
                        stmt.AddCondition_IsNotNull(UserAccount.DtsFields.Last_Imported_Date);
                        //Make excpetion for PowerSchool Users
                        stmt.AddCondition_IsNotNull(UserAccount.DtsFields.ExternalID);
                        stmt.AddCondition_IsNull(UserAccount.DtsFields.ExternalID_PowerSchool);

                        var dt = session.Projects.Get(VNProject.ProjTemplate.Users).Records.Get(stmt.Where, new string[] { UserAccount.DtsFields.ID.Name, UserAccount.DtsFields.Last_Imported_Date.Name, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name, UserAccount.DtsFields.State.Name });
                        if (dt != null)
                        {
                            foreach (System.Data.DataRow drUser in dt.Rows)
                            {
                                // Each row is passed with the threshold and target state. The
                                // decision and update happen in SetUserNotSeenRecently, against
                                // the Users project opened above.
                                UsersSetupData.SetUserNotSeenRecently(projUsers, drUser, iCantDays, eState);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
                // Placed after the catch, so a run that failed is still recorded as finished and
                // waits for its next interval.
                schedTask.FinishRun();
            }
        }

        /// <summary>
        /// Returns true whether the reconciliation ran or was skipped because it was not due.
        /// Returns false only when an exception was caught and logged.
        /// </summary>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            try
            {
                ScheduledTask schedTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Update_Installation_Numbers);
                if (schedTask.IsTimeToRun())
                {
                    // The Software project is opened before the installations collection is built.
                    session.OpenProject(VNProject.ProjTemplate.Software);
                    // Limits reconciliation to installations whose Asset_Type column is set, with
                    // the field name in square brackets.
                    var condition = " [" + SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ";
                    new SWInstallationsCollection(session).ReconcileWithAssetInstances(condition);
                    MqEventLog.LogInformation("ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.");
                    schedTask.FinishRun();
                }
                else
                {
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.");
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Its signature fits the callback given to ExecuteIfTimeToRun. It starts MqSWDisc.exe from
        /// the running assembly's folder and returns true whenever RunCommand does not throw.
        /// </summary>
        private bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.");
            var _cmdExe = new VNProcess();
            _cmdExe.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MqSWDisc.exe"), "");
            return true;
        }

        /// <summary>
        /// Also used as an ExecuteIfTimeToRun callback. It runs the action executer against the
        /// given session and returns true unless that call throws.
        /// </summary>
        private bool ExecuteActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.");
            var actExecuter = new MqHRITActionExec.MqHRITActionExec();
            actExecuter.ExecuteActions(session);
            return true;
        }

        private void RemoveSampleData(MqCensusSessionCore session)
        {
            ScheduledTask schedTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.DeleteSampleData);
            // Uses RunNow instead of IsTimeToRun, so sample data is removed only when the task is
            // flagged to run now. FinishRun is called after the removal succeeds.
            if (schedTask.RunNow)
            {
                SampleData sampleData = new SampleData(session);
                sampleData.Remove();
                schedTask.FinishRun();
            }
        }

        private void RemoveExpiredLogonTokens(MqCensusSessionCore session)
        {
            try
            {
                var sessListMgr = new ViewSessionMgr(session);

                var stmt = new SQLStatementBuilder();
                // Selects sessions whose dExpiration is set and earlier than the current local
                // time.
                stmt.AddLTCondition("dExpiration", DateTime.Now);
                stmt.AddCondition_IsNotNull("dExpiration");
                var lstSess = sessListMgr.Load(stmt.WhereCondition);

                foreach (ViewSession sess in lstSess)
                {
                    // The logon is removed for each expired session. If one removal throws, the
                    // rest are skipped and the error is logged.
                    sess.Logon.Remove();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
