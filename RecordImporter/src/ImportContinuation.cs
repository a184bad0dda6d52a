using System;

namespace RecordImporter
{
    using MqCenCore;
    using MqUtilsNET;

    /// <summary>
    /// Supports partial imports. 
    /// This happens when the process is cancelled for some unexpected reason while importing a large file, 
    /// such  as a census employee import.
    /// </summary>
    public partial class ImportContinuation
    {

        /// <summary>
        /// Constructor. Reads the point where the last import stopped from the import rule's record.
        /// </summary>
        /// <param name="importRule"></param>
        /// <param name="projectImportedTo">The project the records are imported to</param>
        public ImportContinuation(ImportRule importRule, VNProject projectImportedTo)
        {
            // The rule's stored record is read once here, so the resume point and its timestamp
            // reflect the rule as it stood when this object was built. Later saves do not refresh
            // them.
            _importRule = importRule;
            _projectImportedTo = projectImportedTo;
            _lastFullRun = DateTime.MinValue;

            // This holds the ID of the last item written during a run. An empty value means there
            // is no unfinished run to resume.
            _lastImportedItem = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem);
            // The resume point's age comes from the record history, not from a stored field. If
            // there is no history entry, the timestamp falls back to DateTime.MinValue.
            var history = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.LastImportedItem);
            if (history != null)
            {
                _lastImportedTimestamp = history.TimeStamp;
            }
            else
            {
                _lastImportedTimestamp = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Will return the ID of the last importing item sync'ed in the db even if the import is not
        /// fully completed.
        /// </summary>
        public string LastImportedItemInDB => _lastImportedItem;

        public DateTime LastImportedTimestamp => _lastImportedTimestamp;

        /// <summary>
        /// Indicates whether the last import ran to its end. A resume point whose statistics were 
        /// last updated more than an hour ago counts as an import that did not complete.
        /// </summary>
        /// <returns>TRUE if there is no unfinished import to resume</returns>
        public bool LastImportFullyCompleted()
        {
            // This is the staleness window in minutes. If the progress counters changed at most 60
            // minutes ago, the run is treated as completed (or still alive), not as one to
            // restart.
            const int minimumMinutesToRestartImport = 60;

            bool lastImportCompleted = true;

            // With no saved resume point there is nothing to restart, whatever the timestamps say.
            if (string.IsNullOrEmpty(this.LastImportedItemInDB))
            {
                lastImportCompleted = true;
            }
            else
            {
                // If no progress history can be found, this returns DateTime.MinValue. The elapsed
                // time is then huge, so the import counts as not completed.
                DateTime mostRecentImportTimestamp = this.GetMostRecentImportTimestamp();
                TimeSpan elapsedSinceRecentUpdate = DateTime.Now.Subtract(mostRecentImportTimestamp);
                // Example: a resume point exists and Total_Processed last changed 90 minutes ago.
                // 90 > 60, so this returns false and the caller should resume.
                lastImportCompleted = elapsedSinceRecentUpdate.TotalMinutes <= minimumMinutesToRestartImport;
            }

            return lastImportCompleted;
        }

        /// <summary>
        /// Indicates whether the last imported item is newer than the last imported item in the database.
        /// We use this to know whether a sync is mid way or if it just ended.
        /// </summary>
        /// <param name="lastItemInCurrentPage">The last item in the current query page we are on. We query 
        /// the external source by pages</param>
        /// <param name="importProgress">For logging purposes we need to know the page of results we are up to, as well
        /// as how many items we have processed so far.</param>
        /// <returns>TRUE if the last item in the current page has already been processed</returns>
        public bool IsPageAlreadyProcessed(string lastItemInCurrentPage, ProgressOfItemsProcessed importProgress)
        {
            // Any path that does not reach the comparison, including an exception, leaves this
            // false, so the page gets processed.
            bool stillProcessingTheLastAttemptedImport = false; // assume we are starting fresh.

            try
            {
                if (!string.IsNullOrEmpty(lastItemInCurrentPage))
                {
                    if (!string.IsNullOrEmpty(this.LastImportedItemInDB))
                    {
                        // This is an ordinal string comparison, not a numeric one. It
                        // relies on the source returning items sorted in the same string order as
                        // their IDs. If the page's last ID sorts at or before the saved ID, the
                        // whole page was already written.
                        if (string.CompareOrdinal(lastItemInCurrentPage, this.LastImportedItemInDB) <= 0)
                        {
                            stillProcessingTheLastAttemptedImport = true;
                            this._importRule.Logger.LogInformation(
                                "The last sync was not complete. Skipping the current page of the import until reaching item: " + this.LastImportedItemInDB +
                                    " , which was the last item sync'ed in the database. The last item in this current page to sync is " + lastItemInCurrentPage + ".\n"
                                    + "Current query page: " + importProgress.CurrentPage
                                    + ".\nTotal processed so far: " + importProgress.TotalProcessed
                                    + " , for Tenant ID:" + this._importRule.TenantID,
                                    MqEventLog.EventLogLevel.VerboseDetail
                                );
                        }
                        else
                        {
                            this._importRule.Logger.LogInformation(
                                "The last sync was not complete and we now have found a page to process  (last item in this page: " +
                                lastItemInCurrentPage + " vs the last item sync'ed in the database: " + this.LastImportedItemInDB + "" + ".\n"
                                    + "Current query page: " + importProgress.CurrentPage
                                    + ".\nTotal processed so far: " + importProgress.TotalProcessed
                                    + " , for Tenant ID:" + this._importRule.TenantID,
                                MqEventLog.EventLogLevel.VerboseDetail
                            );
                        }
                    }
                }
                else
                {
                    // An empty last-item ID means the page cannot be placed relative to the resume
                    // point. It is logged as critical, and the page is processed rather than
                    // skipped.
                    this._importRule.Logger.LogInformation(
                        "We did not get a valid ID for the last item in this page. Chewck with development. The last item sync'ed in the database: " + this.LastImportedItemInDB +
                            ".\nCurrent query page: " + importProgress.CurrentPage
                            + ".\nTotal processed so far: " + importProgress.TotalProcessed
                            + " , for Tenant ID:" + this._importRule.TenantID,
                        MqEventLog.EventLogLevel.Critical
                    );
                }
            }
            catch (Exception exc)
            {
                // Errors are swallowed so a logging or comparison failure never aborts the import.
                // The page is then treated as unprocessed.
                MqEventLog.LogError(exc);
            }

            return stillProcessingTheLastAttemptedImport;
        }

        /// <summary>
        /// Since the last time the import was completed.
        /// </summary>
        private void ResetLastRunTime()
        {
            DateTime lastCompletedImportTS = this.GetLastCompletedImportTS();
            // LastRun is only moved backwards, to the last completed import, never forwards.
            if (lastCompletedImportTS < this._importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun))
            {
                // Only the LastRun field is saved here. The second argument to Update is passed as
                // false.
                FieldValueCollection flds = this._importRule.DtsRecord.FieldValuesToSave();
                flds.Add(ConfigurationItem.DtsFields.LastRun, lastCompletedImportTS);
                this._importRule.DtsRecord.Update(flds, false);
                MqUtilsNET.MqEventLog.LogInformation("Resetting the last run of the import for Tenant " + this._importRule.TenantID + " to " + lastCompletedImportTS, MqUtilsNET.MqEventLog.EventLogLevel.Critical);
            }
        }

        public DateTime GetLastCompletedImportTS()
        {
            //// if user has just made a change and submitted it, we need to check the
            //// timestamp of the last full import, otherwise, it will be the same since we know a 
            //// partial import didn't complete.
            if (this._lastFullRun == DateTime.MinValue)
            {
                this._lastFullRun = this._importRule.GetLastCompletedImportTS(this._projectImportedTo, true);
            }

            return this._lastFullRun;
        }


        public void SetResumePoint(string lastItemImported, FieldValueCollection saveFlds)
        {
            // A null or empty ID leaves the previous resume point in place instead of clearing it.
            // Use ClearResumePoint for that.
            if (!string.IsNullOrEmpty(lastItemImported))
            {
                saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, lastItemImported);
            }
        }

        /// <summary>
        /// Call this only after a run finishes. It writes an empty ID, which
        /// LastImportFullyCompleted reads as "nothing to resume".
        /// </summary>
        public void ClearResumePoint(FieldValueCollection saveFlds)
        {
            // The field is only added to the caller's collection. Nothing is persisted until the
            // caller saves saveFlds.
            saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, "");
        }

        private DateTime GetMostRecentImportTimestamp()
        {
            DateTime mostRecentUpdate = DateTime.MinValue;

            try
            {
                // Progress is measured as the latest change to either processed-count field.
                // Whichever was written more recently wins.
                DtsRecHistoryChange change = this._importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed);
                if (change != null)
                {
                    mostRecentUpdate = change.TimeStamp;
                }

                change = this._importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed2);
                if (change != null && change.TimeStamp > mostRecentUpdate)
                {
                    mostRecentUpdate = change.TimeStamp;
                }

                // Asset projects also count the timestamp of the latest imported asset record. A
                // run that writes records but not counters still looks alive.
                if (this._projectImportedTo.TemplateID == VNProject.ProjTemplate.ComputerAsset)
                {
                    DateTime assetsLastRecordImportTimestamp = this._importRule.LastTSRecordImported_Assets(this._projectImportedTo);
                    if (assetsLastRecordImportTimestamp > mostRecentUpdate)
                    {
                        mostRecentUpdate = assetsLastRecordImportTimestamp;
                    }
                }
            }
            catch (Exception exc)
            {
                // On error, this returns whatever was gathered so far, possibly DateTime.MinValue,
                // which makes the import look stale.
                MqEventLog.LogError(exc);
            }

            return mostRecentUpdate;
        }

        #region Private members

        private ImportRule _importRule = null;
        private VNProject _projectImportedTo;
        private string _lastImportedItem = null;
        private DateTime _lastImportedTimestamp;
        private DateTime _lastFullRun = DateTime.MinValue;

        #endregion

    }

}
