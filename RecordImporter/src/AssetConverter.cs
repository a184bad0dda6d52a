using MqCenCore;
using RecordImporter.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using VNDBUtils;
using MqUtilsNET;
using EventLogLevel = MqUtilsNET.MqEventLog.EventLogLevel;

namespace RecordImporter
{
    public partial class AssetConverter<S, U> : IExternalEntityConverter<S, AssetBase, U>
    {
        /// <summary>
        /// Session used for settings, project lookups and data stores; the static file-import
        /// methods take their own session instead of this field.
        /// </summary>
        private readonly MqCensusSessionCore _session;
        public ImportRule ImpRuleDefinition { get; set; }
        public virtual int PageSize { get; set; }
        /// <summary>
        /// Default field values added to every imported asset by LoadAssetCommonData.
        /// BeforeStartImport sets them, and a null collection or a null List is skipped.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }
        /// <summary>
        /// Decides which of create and update may run. The constructor sets it to ImportNewAndSync,
        /// and BeforeStartImport replaces it with the import process's parameters.
        /// </summary>
        public ImportProcessParameters Parameters { get; set; }
        /// <summary>
        /// Each created asset appends one "id,name,externalID" line below the header line set in
        /// the constructor.
        /// </summary>
        private readonly System.Text.StringBuilder _logAssetsImported;
        /// <summary>
        /// Each synchronized asset appends one "id,name,externalID" line, in the same format as the
        /// imported log.
        /// </summary>
        private readonly System.Text.StringBuilder _logAssetsSynced;

        /// <summary>
        /// Sets up per-instance state. The unique field list and the assets project are loaded once
        /// here and reused for every record that this converter imports.
        /// </summary>
        public AssetConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            this.ImpRuleDefinition = importRule;
            _session = session;

            //create the parameters and set default values
            Parameters = new ImportProcessParameters();
            Parameters.ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.ImportNewAndSync;

            // The order of this list is the order in which FindExistingMatchingEntity tries the
            // unique fields after the external ID lookup fails.
            _uniqueFieldIDs = LoadUniqueFields();
            // Instance methods use this cached project, while the static file-import path fetches
            // the project again from its own session.
            _projectAssets = session.Projects.Get(VNProject.ProjTemplate.tAssets);

            _logAssetsImported = new System.Text.StringBuilder("Imported Assets:\n");
            _logAssetsSynced = new System.Text.StringBuilder("Synchronized Assets:\n");
        }
        /// <summary>
        /// The returned list holds only the serial number field ID, so matching by unique field
        /// tries that one field.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            List<int> uniqueFieldIds = new List<int>();
            uniqueFieldIds.Add(Asset.DtsFields.SerialNumber.ID);

            _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.ImportUniqueFields);

            return uniqueFieldIds;
        }

        /// <summary>
        /// Processes the XML files of a fixed subfolder of the external imports folder, oldest
        /// creation time first. A maxFiles of 0 means no limit. A null session does nothing, and
        /// any exception is logged and not rethrown.
        /// </summary>
        public static void ImportFromFile(MqCensusSessionCore session, int maxFiles, int maxCompPerFile)
        {
            try
            {
                if (session != null)
                {
                    string folder = System.IO.Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
                    MqEventLog.LogInformation("Looking for xml files in : " + folder);
                    DirectoryInfo directory = new System.IO.DirectoryInfo(folder);

                    // Sorting by CreationTime processes older exports before newer ones, so later
                    // files update the same assets last.
                    FileInfo[] aFile = directory.GetFiles("*.xml").OrderBy(f => f.CreationTime).ToArray();
                    int filesProcessed = 0;
                    for (int i = 0; i < aFile.Count(); i++)
                    {
                        filesProcessed++;
                        // The counter goes up before this check. For example, with maxFiles 2 and
                        // five files, files 1 and 2 pass, and files 3 to 5 are looped over but
                        // skipped.
                        if (filesProcessed <= maxFiles || maxFiles == 0)
                        {
                            ImportFromFile(aFile[i].FullName, aFile[i].CreationTime, session, maxCompPerFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Imports one XML file. Each row is matched to an existing asset by external ID and that
        /// asset is updated with the mapped columns. Rows without a match are ignored and no asset
        /// is created.
        /// </summary>
        private static void ImportFromFile(string filePath, DateTime fileTS, MqCensusSessionCore session, int maxCompPerFile)
        {
            try
            {
                // The project is fetched again for each file because this method is static and
                // cannot use the instance's cached project.
                var projectAssets = session.Projects.Get(VNProject.ProjTemplate.tAssets);
                Profiler _profiler = new Profiler(true);
                if (!string.IsNullOrEmpty(filePath))
                {
                    MqEventLog.LogInformation("Importing from file: " + filePath, EventLogLevel.Information);
                    if (System.IO.File.Exists(filePath))
                    {
                        // Collects the external IDs that were updated, for the summary line logged
                        // after the loop.
                        List<string> processedAssets = new List<string>();
                        ADODB.Recordset rec = MqUtilsNET.XML.ADOXMLToRecordset(filePath);
                        var destFile = filePath + ".processing";
                        // The file is renamed to ".processing" only after the recordset has been
                        // loaded from it, so a file that fails to parse keeps its .xml name and is
                        // picked up again on the next run. Once renamed, it no longer matches
                        // "*.xml" and is not processed again; a ".processing" file of the same
                        // name left by an earlier limited run is replaced.
                        System.IO.File.Delete(destFile);
                        System.IO.File.Move(filePath, destFile);
                        MqEventLog.LogInformation("Recordset loaded from file: " + filePath, EventLogLevel.Information);
                        // Counts only the assets that were updated, not the rows read, so rows
                        // with no matching asset do not use up maxCompPerFile.
                        int compProcessed = 0;
                        if (rec != null)
                        {
                            // The field map is read once per file and not once per row. Each map
                            // row gives the external column name, the internal field name, the
                            // table and the data store ID.
                            SQLStatementBuilder sqlConfigFields = new SQLStatementBuilder();
                            sqlConfigFields.SelectAll("tblFieldMap_ImpRule");
                            sqlConfigFields.AddEqualCondition("nID", 46);
                            var results = session.DataStore(VNDataStore.DataStoreType.tCAR).ExecuteQuery_GetRows(sqlConfigFields.GetSQL());
                            _profiler.Start($"Processing computers to import from file {filePath}");
                            try
                            {
                                while (!rec.EOF)
                                {
                                    // A maxCompPerFile of 0 means no limit. For example, with a
                                    // limit of 3, the fourth and later rows are still read but are
                                    // not applied once three assets have been updated.
                                    if (compProcessed < maxCompPerFile || maxCompPerFile == 0)
                                    {
                                        // A new collection is made for each row, so values from
                                        // one row never carry over into the next.
                                        FieldValueCollection fieldsToSave = projectAssets.FieldValuesToSave();
                                        foreach (VNDataRow confField in results)
                                        {
                                            var extName = confField.Get("tExternalFieldName");
                                            var intName = confField.Get("tInternalFieldName");
                                            var intTable = confField.Get("tInternalTableName");
                                            var intDS = confField.GetL("nInternalDSID");
                                            // A map row whose internal field cannot be resolved in
                                            // the assets project is skipped.
                                            var fld = projectAssets.Fields.GetFirstField(intName, intTable, intDS);
                                            // Fields whose caption contains "Marca" are never
                                            // written from the file, even when they are mapped.
                                            if (fld != null && fld.Caption.Contains("Marca") == false)
                                            {
                                                if (MqUtilsNET.MqCenUtils.FieldExistsInRec(rec, extName))
                                                {
                                                    // A null cell goes through IfNull and is then
                                                    // URL-decoded. Blank or whitespace results are not
                                                    // added, so an empty column never overwrites a value
                                                    // already stored on the asset.
                                                    string crossFieldValue = MqUtilsNET.MqCenUtils.URLDecode(MqUtilsNET.MqCenUtils.IfNull(rec.Fields[extName].Value));
                                                    if (!string.IsNullOrWhiteSpace(crossFieldValue))
                                                    {
                                                        fieldsToSave.Add(fld, crossFieldValue);
                                                    }
                                                }
                                            }
                                        }
                                        // The external ID is read from the column named after the
                                        // ExternalID field. It is the only key used to match a row
                                        // to an asset on this path.
                                        string extId = MqUtilsNET.MqCenUtils.IfNull(rec.Fields[MqCenCore.Asset.DtsFields.ExternalID.Name].Value);
                                        MqEventLog.LogInformation($"Checking asset id: {extId}");
                                        // When no asset has this external ID, the row produces no
                                        // change at all.
                                        var pendingAsset = projectAssets.Records.GetRecord(MqCenCore.Asset.DtsFields.ExternalID, extId);
                                        if (pendingAsset != null)
                                        {
                                            MqEventLog.LogInformation($"DtsRecord got for asset id: {extId}");
                                            // Stamps the source type as a file import, along with
                                            // the current date and time, on every updated asset.
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Source_Type, (int)MqCenCore.Asset.SourceTypes.ImportFromFile);
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                                            fieldsToSave.Add(MqCenCore.Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                                            _profiler.Start($"Update of asset:{extId}");
                                            pendingAsset.Update(fieldsToSave);
                                            _profiler.Stop();
                                            MqEventLog.LogInformation($"DtsRecord updated for asset id: {extId}");
                                            processedAssets.Add(extId);
                                            compProcessed++;
                                        }
                                    }
                                    // MoveNext sits outside the limit check, so the loop always
                                    // reaches EOF even after the limit is hit.
                                    rec.MoveNext();
                                }
                            }
                            finally
                            {
                                // The recordset is closed even if an update throws. That exception
                                // then reaches the outer catch and is logged, and the file keeps
                                // its ".processing" name.
                                rec.Close();
                            }
                            _profiler.Stop();
                            var processedAssetIds = processedAssets.ToArray();
                            MqEventLog.LogInformation($"Updated {processedAssets.Count} assets with external ids:\n" + String.Join(", ", processedAssetIds), EventLogLevel.Information);
                        }
                        // The renamed file is deleted only when there is no per-file limit. With a
                        // limit, it stays on disk under its ".processing" name.
                        if (maxCompPerFile == 0)
                        {
                            MqEventLog.LogInformation($"Deleting file {destFile}", EventLogLevel.Information);
                            System.IO.File.Delete(destFile);
                        }
                        _profiler.Finish();
                    }
                }
                // This line is logged even when the path was empty or the file did not exist.
                MqEventLog.LogInformation("Imported from file: " + filePath, EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Fills an asset from a mapped row. The external ID falls back to the row's value for the
        /// rule's UniqueFields when the ExternalID column is empty. The method then adds the import
        /// stamps, the Excel source type and the rule name, and finally the mapped fields and the
        /// given defaults. Exceptions are logged and leave the asset partly filled.
        /// </summary>
        private void SetAssetDataOld_Excel(AssetBase assetToImport, MappedDataRow assetRecord, FieldValueCollection defaultValues)
        {
            try
            {
                assetToImport.ExternalID = assetRecord.Get(MqCenCore.Asset.DtsFields.ExternalID);
                if (string.IsNullOrEmpty(assetToImport.ExternalID))
                {
                    assetToImport.ExternalID = assetRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                }
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, (int)Asset.SourceTypes.ImportFromExcel);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, ImpRuleDefinition.Name);
                assetToImport.AdditionalData.Load(assetRecord.VNDataRow, ImpRuleDefinition.MappedFields);
                assetToImport.AdditionalData.Add(defaultValues.List);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Unique field IDs from LoadUniqueFields, read by FindAsset for every record.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;
        /// <summary>
        /// Applies the imported values to an existing asset unless the mode is ImportNew. Success
        /// adds to TotalSynchronized and appends to the synced log. Failure adds to TotalErrors and
        /// is logged at Information level. The accumulated text is always logged at Debug level at
        /// the end, even after an exception.
        /// </summary>
        private void UpdateAsset(AssetBase assetToImport, DtsRecord assetToUpdate, Profiler profiler)
        {
            string logText = $"Synchronizing Asset with Serial Number: {assetToImport.SerialNumber}, Asset Tag: {assetToImport.AssetTag}";
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.ImportNew)
                {
                    int propertiesToShow = 0;
                    // Every imported field value is given this description as its notes, so the
                    // stored change shows the import source, the rule name and the rule ID.
                    var importDesc = "Imported from source: " + ImpRuleDefinition.ImportSource + "\nImport Rule:" + ImpRuleDefinition.Name + ", ID:" + ImpRuleDefinition.ID;
                    foreach (FieldValue track in assetToImport.AdditionalData)
                    {
                        track.Notes = importDesc;
                        if (propertiesToShow > 5)
                        {
                            break;
                        }
                    }
                    // Removing ExternalID from the save collection in case the field doesn't has any value
                    if (string.IsNullOrEmpty(assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID)))
                    {
                        assetToImport.AdditionalData.Remove(Asset.DtsFields.ExternalID);
                    }

                    profiler.Start("assetToUpdate.Update");
                    bool synchronized;
                    // The try/finally keeps the profiler's Start and Stop paired even when Update
                    // throws.
                    try
                    {
                        synchronized = assetToUpdate.Update(assetToImport.AdditionalData, false);
                    }
                    finally
                    {
                        profiler.Stop();
                    }
                    // Update's boolean result alone decides whether this record counts as
                    // synchronized or as an error.
                    if (synchronized)
                    {
                        logText += $" => Asset [{assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name)}] synchronized with external ID: {assetToImport.ExternalID}";
                        ImpRuleDefinition.TotalSynchronized++;
                        _logAssetsSynced.Append($"{assetToUpdate.ID},{assetToImport.Name},{assetToImport.ExternalID}\n");
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        logText += $" => Failed to synchronize asset [{assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name)}] with external ID: {assetToImport.ExternalID}";
                        // A failure is written both here at Information level and again at Debug
                        // level after the try block.
                        ImpRuleDefinition.Logger.LogInformation(logText, EventLogLevel.Information);
                    }
                }
                else
                {
                    // In ImportNew mode an existing match is left unchanged, and neither counter
                    // moves.
                    logText += " => Skipping updating asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Runs after the catch, so a line is logged for every record, including one whose
            // update threw.
            ImpRuleDefinition.Logger.LogInformation(logText, EventLogLevel.Debug);
        }
        /// <summary>
        /// Creates a new asset unless the mode is Sync. It requires a positive asset type, and
        /// AssetCreator.Create returns the new record's ID, where any value above 0 means success.
        /// Both failure cases add to TotalErrors. The final message is always logged at Information
        /// level, so failures show up in the log twice.
        /// </summary>
        private void CreateAsset(AssetBase assetToImport)
        {
            string properties = $"Importing Asset with Serial Number: {assetToImport.SerialNumber}, Asset Tag: {assetToImport.AssetTag}";
            try
            {
                if (Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.Sync)
                {
                    AssetCreator assetCreator = new AssetCreator(_projectAssets);
                    int assetType = 0;
                    assetType = assetToImport.AssetType;
                    // ImportAsset already checks the asset type, but this check still guards
                    // against a missing type if CreateAsset is reached some other way.
                    if (assetType > 0)
                    {
                        UpdatableDtsRecord.UpdateResults updResults;
                        var createdAsset = assetCreator.Create(assetType, assetToImport.AdditionalData, out updResults);
                        if (createdAsset > 0)
                        {
                            ImpRuleDefinition.TotalAdded++;
                            properties += $" => Asset [{assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name)}] added with external ID: {assetToImport.ExternalID}";
                            _logAssetsImported.Append($"{createdAsset},{assetToImport.Name},{assetToImport.ExternalID}\n");
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            // The creator's UpdateResults message is appended so the log shows why
                            // the insert was rejected.
                            properties += $" => Failed to add asset [{assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name)}] with external ID: {assetToImport.ExternalID}\n{updResults.Message}";
                            ImpRuleDefinition.Logger.LogInformation(properties, EventLogLevel.Information);
                        }
                    }
                    else
                    {
                        ImpRuleDefinition.TotalErrors++;
                        properties += $" => Failed to add asset [{assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name)}] with external ID: {assetToImport.ExternalID} because there was no asset type specified";
                        ImpRuleDefinition.Logger.LogInformation(properties, EventLogLevel.Information);
                    }
                }
                else
                {
                    // In Sync mode an unmatched record is only logged, and no counter changes.
                    properties += $" => Skipping {assetToImport.SerialNumber}.The import rule does not allow importing new records (ImportNewItems=No)";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            ImpRuleDefinition.Logger.LogInformation(properties, EventLogLevel.Information);
        }

        /// <summary>
        /// Adds the values shared by every imported asset: the import date and time, the rule's
        /// source type, name and ID, the rule's organization when one is set, and then the
        /// converter's default field values. Exceptions are logged only at Debug level.
        /// </summary>
        private void LoadAssetCommonData<T, T1>(AssetBase assetToImport, IExternalEntityConverter<T, AssetBase, T1> converter, ImportRule rule)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Time, DateTime.Now);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Type, rule.ImportSource);
                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Name, rule.Name);
                assetToImport.AdditionalData.Add(Asset.DtsFields.IntegrationSource, rule.ID);
                if (rule.Organization != null)
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Organization, rule.Organization.ID);
                // Add the default values specified by the import rule
                if (converter.AdditionalFieldValues != null)
                    if (converter.AdditionalFieldValues.List != null)
                        assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, EventLogLevel.Debug);
            }
        }


        #region IMPLEMENTATION OF  IExternalEntityConverter

        /// <summary>
        /// Entry point for one source item. A null source returns null and does nothing else.
        /// Because every step catches its own exceptions, the AssetBase is returned even when
        /// loading or saving it failed partway through.
        /// </summary>
        public AssetBase ImportOne(S assetSrc, ImportProcess<S, AssetBase, U> importProcess)
        {
            AssetBase assetToImport = null;
            try
            {
                //PROCESS THE ASSET
                if (assetSrc != null)
                {
                    //Create the asset
                    assetToImport = new AssetBase(_projectAssets);

                    // Source-specific data and mapped fields are loaded before ImportAsset adds
                    // the common stamps and defaults.
                    LoadSpecificAssetData(assetToImport, assetSrc, importProcess, _projectAssets);

                    ImportAsset(assetToImport, importProcess);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return assetToImport;
        }

        #endregion

        /// <summary>
        /// Routes an asset to update or insert. It adds the common data first, then requires a
        /// positive asset type, and then uses FindAsset to choose between UpdateAsset and
        /// CreateAsset.
        /// </summary>
        private void ImportAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            try
            {
                if (assetToImport != null)
                {
                    LoadAssetCommonData(assetToImport, importProcess.Converter, ImpRuleDefinition);
                    //Validate asset type
                    if (assetToImport.AssetType > 0)
                    {
                        // A null result means no existing asset matched, either by external ID or
                        // by any unique field, so the record is inserted.
                        DtsRecord assetToUpdate = FindAsset(assetToImport, importProcess);
                        if (assetToUpdate != null)
                        {
                            //Update 
                            UpdateAsset(assetToImport, assetToUpdate, importProcess._profiler);
                        }
                        else
                        {
                            //Insert
                            CreateAsset(assetToImport);
                        }
                    }
                    else
                    {
                        // Records without an asset type are neither updated nor created. Only this
                        // log line is written, and no counter changes.
                        string logText = "Cannot create asset because there is no asset type:" + GetExternalID(assetToImport);
                        ImpRuleDefinition.Logger.LogInformation(logText, EventLogLevel.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Looks up an existing asset for the record. The asset type condition built here is added
        /// only to the unique-field queries, so the external ID lookup matches an asset of any
        /// type. Exceptions are logged at Debug level and give null.
        /// </summary>
        private DtsRecord FindAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            string externalID = GetExternalID(assetToImport);
            int assetType = assetToImport.AssetType;
            DtsRecord foundAsset = null;
            try
            {
                MqEventLog.LogInformation($"Looking for an existing asset with SID:{externalID} and Asset Type:{assetType}");
                SQLStatementBuilder sqlBuilder = new SQLStatementBuilder();

                sqlBuilder.AddEqualCondition(Asset.DtsFields.AssetType, assetType);
                importProcess._profiler.Start("FindExistingMatchingEntity");
                foundAsset = FindExistingMatchingEntity(externalID, assetToImport.AdditionalData, _uniqueFieldIDs, sqlBuilder, importProcess.Converter);
                importProcess._profiler.Stop();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Could not find Asset" + ex, EventLogLevel.Debug);
            }
            return foundAsset;
        }

        /// <summary>
        /// Returns the first non-empty value of ExternalID, ExternalID_Excel and
        /// ExternalID_VecDiscovery. For example, an empty ExternalID with an ExternalID_Excel of
        /// "A12" returns "A12".
        /// </summary>
        private string GetExternalID(AssetBase assetToImport)
        {
            string extID = assetToImport.ExternalID;
            if (string.IsNullOrEmpty(extID)) extID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_Excel);
            if (string.IsNullOrEmpty(extID)) extID = assetToImport.AdditionalData.GetValueS(Asset.DtsFields.ExternalID_VecDiscovery);
            return extID;
        }

        /// <summary>
        ///   It will fill on the entityToImport object, the additional Fields of the MAL that by default are converted from the source object
        ///   sourceObj can be a DataRow, an Entity, a Custom EntityModel(in case of a json) etc.
        /// </summary>
        private static void LoadSpecificAssetData<T0, T1>(AssetBase targetObject, T0 sourceObj, ImportProcess<T0, AssetBase, T1> importProcess, VNProject projectAssets)
        {
           
            // FillSpecificData runs first, and the rule's mapped fields are added after it onto
            // the same AdditionalData collection.
            try
            {
                //Override any additional data that the converter specifies and that is specific to one type
                //The following line calls to FillSpecificData of the specific converter to fill any extra Fields with data:
                importProcess.Converter.FillSpecificData(sourceObj, targetObject);

                ////Fill from the rule the mapped Fields values in the saveCollection.
                foreach (MappedField mappedFld in importProcess.RuleDefinition.MappedFields)
                {
                    // Disabled mappings are skipped, as are mappings whose field ID is not in the
                    // assets project.
                    if (!mappedFld.Disabled)
                    {
                        var fld = projectAssets.Fields.GetField(mappedFld.FieldID);
                        //Filter just the Fields that contain table Name and that are not tUser(In this case its an FX Field)
                        if ((fld != null) && (!String.IsNullOrEmpty(mappedFld.InternalTableName)))
                        {
                            // Both sides are lowercased, so the tblUser comparison ignores case.
                            if (mappedFld.InternalTableName.ToLower() != "tblUser".ToLower())
                            {
                                // ConvertPropertyToValue returns an empty string for a missing
                                // property or on error, so in those cases an empty value is added
                                // for the field.
                                object val = ConvertPropertyToValue(mappedFld, sourceObj);
                                if (val != null)
                                    targetObject.AdditionalData.Add(fld, val);
                            }
                        }
                    }
                }
                MqEventLog.LogInformation($"Loaded asset with external id: {targetObject.ExternalID} from a source of type:" + sourceObj.GetType());

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the property named by the mapping's external field name from a data row or model
        /// object, and then normalizes its type. Dates become short date strings, integers and
        /// strings keep their value, and unknown types are logged as a warning and returned
        /// unchanged. A null value or an exception gives an empty string.
        /// </summary>
        private static object ConvertPropertyToValue(MqCenCore.MappedField mappedFld, object srcObject)
        {
            try
            {
                //Get the value from the DataRow/EntityModel Object
                object retVal = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);

                if (retVal != null)
                {
                    switch (ImportToDataTableConverter.GetValueType(retVal))
                    {
                        case PropertyValueType.DateTimeType:
                            // ToShortDateString uses the current culture and drops the time of
                            // day, so a date at 14:30 keeps only its date part.
                            retVal = ((DateTime)retVal).ToShortDateString();
                            break;
                        case PropertyValueType.IntegerType:
                            retVal = (int)retVal;
                            break;
                        case PropertyValueType.StringType:
                            retVal = retVal.ToString();
                            break;
                        case PropertyValueType.Unknown:
                            MqEventLog.LogInformation(mappedFld.ExternalFieldName + " is of a type unknown.",
                                EventLogLevel.Warning);
                            break;
                    }
                }
                else
                    retVal = string.Empty;

                return retVal;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return string.Empty;
            }
        }

        #region IIMPLEMENTATION OF IExternalEntityConverter

        /// <summary>
        /// Prepares the import. It builds a default collection holding IntegrationSource set to the
        /// rule ID, assigns it to the process's converter, and adopts the process's parameters in
        /// place of the constructor defaults. It always returns true.
        /// </summary>
        public virtual bool BeforeStartImport(ImportProcess<S, AssetBase, U> importProcess)
        {
            FieldValueCollection defaultValuesCollection = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.tAssets));
            defaultValuesCollection.Add(Asset.DtsFields.IntegrationSource, importProcess.RuleDefinition.ID);

            importProcess.Converter.AdditionalFieldValues = defaultValuesCollection;
            Parameters = importProcess.Parameters;
            return true;
        }

        /// <summary>
        /// Accepts every source object, so nothing is filtered before ImportOne runs.
        /// </summary>
        public virtual bool ValidateAdd(S sourceObj, ImportProcess<S, AssetBase, U> importProcess)
        {
            return true;
        }

        /// <summary>
        /// The field used for the external ID lookup. Subclasses can override it, and
        /// GetEntityWithExternalID resolves the field through this method.
        /// </summary>
        public virtual int GetExternalIDField()
        {
            return MqCenCore.Asset.DtsFields.ExternalID.ID;
        }

        public virtual bool AfterPageImport(object request, ref U page)
        {
            return true;
        }

        /// <summary>
        /// Returns an empty string for every source entity, while the target overload below returns
        /// the asset's serial number.
        /// </summary>
        public virtual string GetCommonID(S sourceEntity)
        {
            return "";
        }

        public string GetCommonID(AssetBase targetEntity)
        {
            return targetEntity.SerialNumber;
        }

        /// <summary>
        /// Finds an existing asset, first by external ID and then by each unique field in list
        /// order. A unique field is tried only if the project has it and fieldsToSave holds a
        /// specified, non-empty value for it. Each of those queries combines field equals value
        /// with the conditions of additionalWhere, and the loop stops at the first field that
        /// yields a record.
        /// </summary>
        public DtsRecord FindExistingMatchingEntity(string externalID, FieldValueCollection fieldsToSave, List<int> uniqueFieldIDs, SQLStatementBuilder additionalWhere, IExternalEntityConverter<S, AssetBase, U> converter)
        {
            DtsRecord foundAsset = null;
            try
            {
                //This query tries to find the entity in the DB by the ExternalID Property
                foundAsset = GetEntityWithExternalID(externalID, converter);
                //If the entity wasn't found by the ExternalID query, just try to find it by the unique fields in the same order it was configured 
                if (foundAsset == null)
                {
                    ImpRuleDefinition.Logger.LogInformation(
                        "Could not find an existing asset with tSID:" + externalID + " and :" +
                        additionalWhere.Where, EventLogLevel.Debug);

                    foreach (int uniqueFieldId in uniqueFieldIDs)
                    {
                        if (_projectAssets.Fields.Exists(uniqueFieldId))
                        {
                            VNDBUtils.Field uniqueField = _projectAssets.Fields.GetField(uniqueFieldId);
                            bool uniqueValueSpecified;
                            // IfNull turns a missing value into a string. The out flag separates a
                            // value that is present in the collection from one that was never
                            // added.
                            string uniqueValue = MqUtilsNET.MqCenUtils.IfNull(fieldsToSave.GetValue(uniqueField, out uniqueValueSpecified));

                            //If we found the value in the export list, we will try to find the entity by this field= value and add the same additionalQueries that we added to the initial ExternalID
                            if (!string.IsNullOrEmpty(uniqueValue) && uniqueValueSpecified)
                            {
                                SQLStatementBuilder sqlBuilder = new SQLStatementBuilder();

                                sqlBuilder.Select(Asset.DtsFields.ID.Name, "tblDts");
                                sqlBuilder.AddEqualCondition(uniqueField.Name, uniqueValue);
                                // The extra conditions, such as the asset type condition from
                                // FindAsset, are joined to this query's WHERE clause.
                                sqlBuilder.AndToAllWhere(additionalWhere.WhereCondition);
                                int foundAssetID = _projectAssets.DataStore(VNDataStore.DataStoreType.tAssets).Execute_GetID(sqlBuilder.GetSQL());

                                foundAsset = _projectAssets.Records.GetRecord(foundAssetID, true);
                                if (foundAsset != null)
                                {
                                    ImpRuleDefinition.Logger.LogInformation(
                                        "Looking for an existing entity with query: " + uniqueField.Name + "=" +
                                        uniqueValue + "," + additionalWhere.Where + "? found record with id:" + foundAsset.ID, EventLogLevel.Debug);
                                    break;
                                }
                                else
                                {
                                    ImpRuleDefinition.Logger.LogInformation(
                                        "Could not find an existing entity with query: " + uniqueField.Name + "=" +
                                        uniqueValue + "," + additionalWhere.Where, EventLogLevel.Debug);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return foundAsset;
        }

        /// <summary>
        /// Selects the ID from tblDts where the converter's external ID field equals externalID,
        /// and loads that record when a real ID comes back. Exceptions are logged and give null.
        /// </summary>
        public DtsRecord GetEntityWithExternalID(string externalID, IExternalEntityConverter<S, AssetBase, U> converter)
        {
            DtsRecord entity = null;
            try
            {
                SQLStatementBuilder sqlBuilder = new SQLStatementBuilder();

                sqlBuilder.Select(Asset.DtsFields.ID.Name, "tblDts");
                int externalIDField = converter.GetExternalIDField();

                Field externalIDDef = _projectAssets.Fields.GetField(externalIDField);

                // The lookup uses the converter's external ID field, which subclasses can
                // override.
                sqlBuilder.AddEqualCondition(externalIDDef.Name, externalID);
                int foundAssetID = _projectAssets.DataStore(VNDataStore.DataStoreType.tAssets).Execute_GetID(sqlBuilder.GetSQL());
                // Execute_GetID returns -5555 when no row matches. Only a real ID is used to load
                // a record, and a null or empty externalID matches no asset.
                if (foundAssetID != ConfigConstants.NotFoundAsMinus_5555 && !string.IsNullOrEmpty(externalID))
                {
                    entity = _projectAssets.Records.GetRecord(foundAssetID, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return entity;
        }
        #endregion
    }
}
