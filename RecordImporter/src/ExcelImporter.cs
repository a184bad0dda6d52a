/*
 * Imports user accounts and assets from spreadsheet files (.xlsx, .xls or .csv) for each tenant
 * import rule of the Excel-file source type that reports it is time to run. For each such rule it
 * builds an ImportProcess and a matching converter. It then feeds them, in order, an optional
 * single file named by the caller, the files in the rule's own import-files folder, and, for rules
 * whose TenantID is "JP", a folder under the external imports path. Folder files are passed as
 * attachments together with GetSrcData, which turns each path into a DataTable chosen by
 * extension. A failing rule is logged and the loop moves to the next rule, and the session is
 * saved after every rule.
 */
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using MqCenCore;
using VNDBUtils;
using ExcelDataReader;
using System.Globalization;

namespace RecordImporter
{
    public class ExcelImporter
    {
        /// <summary>
        /// These extensions serve twice: GetSrcData uses them to choose a reader, and
        /// GetFolderFiles uses them as search patterns, so a file of any other extension is never
        /// picked up.
        /// </summary>
        private const string EXT_XLSX = ".xlsx";
        private const string EXT_XLS = ".xls";
        private const string EXT_CSV = ".csv";

        /// <summary>
        /// Shared by both import methods. It supplies the rules, opens the projects each import
        /// writes into, and is saved after each rule.
        /// </summary>
        private readonly MqCensusSessionCore _session;
        public ExcelImporter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// filePath defaults to empty, and File.Exists returns false for an empty string, so a call
        /// with no argument imports only folder files. Every exception is caught and logged, so
        /// nothing reaches the caller.
        /// </summary>
        public async void ImportUsers(string filePath = "")
        {
            try
            {
                MqEventLog.LogInformation("ExcelImporter.ImportUsers has started");
                // Only Excel-file rules whose IsTimeToRun returns true are kept. FindAll returns
                // an empty list rather than null when none match, and the loop below then does
                // nothing.
                List<ImportRule> rules = _session.ImportRules.GetTenantImportRules(MqCensus.SrcLibraryType.ExcelFile).FindAll((ImportRule r) => r.IsTimeToRun());
                MqEventLog.LogInformation(string.Format("Found {0} rules that are ready to run.", (rules == null) ? "0" : rules.Count.ToString()));
                if (rules != null)
                {
                    foreach (ImportRule rule in rules)
                    {
                        try
                        {
                            // Users are read as VNUser rows and written as AccountBase records
                            // into the accounts project. No ImportProcessParameters are given
                            // here, unlike the asset import.
                            ImportProcess<VNUser, AccountBase, DataTable> importProcessExcel = new ImportProcess<VNUser, AccountBase, DataTable>(_session.OpenProject(VNProject.ProjTemplate.AdmAccounts), rule, null);
                            ExcelUserConverter converter = new ExcelUserConverter(_session.OpenProject(VNProject.ProjTemplate.AdmAccounts), rule);

                            // The caller's file is read without trimming (trimValues false) and
                            // imported with the converter plus its InitConverter callback. A file
                            // that cannot be read yields null and is skipped without an error.
                            if (File.Exists(filePath))
                            {
                                DataTable dataTable = GetSrcData(filePath, false);
                                if (dataTable != null)
                                {
                                    importProcessExcel.Import(dataTable, null, converter, converter.InitConverter);
                                }
                            }

                            // For folder files the process gets GetSrcData as its loader and
                            // converter.ProcessRow as the per-row handler. The trim flag is
                            // therefore chosen by the process, not here. A null collection means
                            // the folder is missing, holds no matching files, or the lookup
                            // failed.
                            VNAttachmentCollection folderFiles = GetFolderFiles(rule.Project, rule);
                            if (folderFiles != null)
                                importProcessExcel.Import(folderFiles, GetSrcData, converter.ProcessRow);
                            // The comparison is ordinal and case-sensitive, so only a TenantID of
                            // exactly "JP" also scans the external folder named after the rule ID.
                            if (rule.TenantID == "JP")
                            {
                                VNAttachmentCollection additionalFiles = GetExternalImportFolderFiles(rule.Project, rule);
                                if (additionalFiles != null)
                                    importProcessExcel.Import(additionalFiles, GetSrcData, converter.ProcessRow);
                            }
                            MqEventLog.LogInformation("ExcelImporter.ImportUsers finished");
                        }
                        catch (Exception e)
                        {
                            MqEventLog.LogError(e);
                        }
                        finally
                        {
                            // Saving in finally persists whatever the rule imported, even when its
                            // import threw partway through.
                            _session.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Follows the same flow as ImportUsers, but imports assets into the all-types project.
        /// forceImports controls only import continuation.
        /// </summary>
        public async void ImportAssets(bool forceImports, string filePath = "")
        {
            try
            {
                MqEventLog.LogInformation("ExcelImporter.ImportAssets has started");
                List<ImportRule> rules = _session.ImportRules.GetTenantImportRules(MqCensus.SrcLibraryType.ExcelFile).FindAll((ImportRule r) => r.IsTimeToRun());
                MqEventLog.LogInformation(string.Format("Found {0} rules that are ready to run.", (rules == null) ? "0" : rules.Count.ToString()));
                if (rules != null)
                {
                    foreach (ImportRule rule in rules)
                    {
                        // A fresh parameters object is built for each rule, so no state carries
                        // over between rules. Continuation is the negation of forceImports: false
                        // gives UseImportContinuation true, and true turns it off.
                        ImportProcessParameters parameters = new ImportProcessParameters
                        {
                            UseImportContinuation = !forceImports,
                        };
                        try
                        {
                            // Asset rows stay plain DataRows and are converted to AssetBase
                            // records by ExcelAssetConverter.
                            ImportProcess<DataRow, AssetBase, DataTable> importProcessExcel = new ImportProcess<DataRow, AssetBase, DataTable>(_session.OpenProject(VNProject.ProjTemplate.AdmAllTypes), rule, parameters);
                            ExcelAssetConverter converter = new ExcelAssetConverter(_session.OpenProject(VNProject.ProjTemplate.AdmAllTypes), rule);

                            if (File.Exists(filePath))
                            {
                                DataTable dataTable = GetSrcData(filePath, false);
                                if (dataTable != null)
                                {
                                    importProcessExcel.Import(dataTable, null, converter, converter.InitConverter);
                                }
                            }

                            VNAttachmentCollection folderFiles = GetFolderFiles(rule.Project, rule);
                            if (folderFiles != null)
                                importProcessExcel.Import(folderFiles, GetSrcData, converter.ProcessRow);

                            if (rule.TenantID == "JP")
                            {
                                VNAttachmentCollection additionalFiles = GetExternalImportFolderFiles(rule.Project, rule);
                                if (additionalFiles != null)
                                    importProcessExcel.Import(additionalFiles, GetSrcData, converter.ProcessRow);
                            }

                            MqEventLog.LogInformation("ExcelImporter.ImportAssets finished");
                        }
                        catch (Exception e)
                        {
                            MqEventLog.LogError(e);
                        }
                        finally
                        {
                            _session.Save();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Picks a reader by file extension, in any case; a file of another extension, or any
        /// reader failure, yields null.
        /// </summary>
        private DataTable GetSrcData(string filePath, bool trimValues)
        {
            DataTable data = null;
            try
            {
                if (filePath.EndsWith(EXT_XLSX, StringComparison.OrdinalIgnoreCase))
                {
                    data = GetSrcData_xlsx(filePath);
                }
                else if (filePath.EndsWith(EXT_XLS, StringComparison.OrdinalIgnoreCase))
                {
                    data = GetSrcData_xls(filePath);
                }
                else if (filePath.EndsWith(EXT_CSV, StringComparison.OrdinalIgnoreCase))
                {
                    data = GetSrcData_csv(filePath);
                }
                // Trimming runs only when a reader produced a table and the caller asked for it.
                // If trimming throws, the table assigned before it is still returned.
                if (data != null && trimValues)
                    data.TrimAllValues();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return data;
        }
        /// <summary>
        /// Uses ExcelDataReader, which detects the workbook format from the stream. With
        /// UseHeaderRow set, the first sheet row becomes the column names instead of a data row.
        /// </summary>
        private DataTable GetSrcData_xlsx(string filePath)
        {
            DataTable dataTable = null;
            try
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    if (fs != null)
                    {
                        using (IExcelDataReader excelReader = ExcelReaderFactory.CreateReader(fs))
                        {
                            ExcelDataSetConfiguration conf = new ExcelDataSetConfiguration()
                            {
                                ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                                {
                                    UseHeaderRow = true
                                }
                            };
                            excelReader.Read();
                            DataSet dataSet = excelReader.AsDataSet(conf);
                            if (dataSet != null)
                            {
                                // Only the first worksheet is kept and any others are ignored. A
                                // workbook with no sheets makes Tables[0] throw, which the catch
                                // turns into a null result.
                                dataTable = dataSet.Tables[0];
                            }
                            // The reader and the stream are closed whether reading succeeds or
                            // throws.
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return dataTable;
        }

        /// <summary>
        /// Reads the file through the Jet OLE DB 4.0 provider in Excel 8.0 mode. With HDR=Yes the
        /// first row gives the column names.
        /// </summary>
        private DataTable GetSrcData_xls(string filePath)
        {
            DataTable data;
            try
            {
                using (OleDbConnection ExcelConnect = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + filePath + ";Extended Properties=\"Excel 8.0;IMEX=0;HDR=Yes\""))
                {
                    ExcelConnect.Open();
                    // Get the first sheet name
                    string sheetName = "Sheet1$";
                    // The first TABLE_NAME listed by the schema replaces the "Sheet1$" default. If
                    // the schema has no rows, Rows[0] throws and the method returns null through
                    // the catch.
                    DataTable schema = ExcelConnect.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                    //This line returns all existing worksheets in the workbook.
                    if (schema != null && schema.Rows.Count >= 0)
                    {
                        sheetName = schema.Rows[0]["TABLE_NAME"].ToString();
                    }

                    OleDbDataAdapter myDataAdapter = new OleDbDataAdapter("SELECT * FROM [" + sheetName + "]", ExcelConnect);

                    // The table's Locale follows the current culture, which governs how the table
                    // compares and sorts its strings.
                    data = new DataTable
                    {
                        Locale = CultureInfo.CurrentCulture
                    };

                    myDataAdapter.Fill(data);
                    ExcelConnect.Close();
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // Any failure, from opening the provider to filling the table, is logged and
                // reported as null, the same result GetSrcData gives for an unknown extension.
                data = null;
            }
            return data;
        }
        /// <summary>
        /// Delegates to the CSV helper. Any exception it throws is logged and turned into a null
        /// result.
        /// </summary>
        private DataTable GetSrcData_csv(string filePath)
        {
            DataTable dataTable = null;
            try
            {
                dataTable = CSV.CSVFileToDataSet(filePath, true);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return dataTable;
        }

        /// <summary>
        /// The attachment is built only to learn the folder path. It carries the rule's ID, so
        /// BasePath for the ImportFiles field resolves to this rule's own import-files folder,
        /// which is then scanned.
        /// </summary>
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule)
        {
            VNAttachmentCollection filesFound = null;
            try
            {
                VNAttachment attachment = new VNAttachment(project)
                {
                    ID = rule.ID
                };
                string pathToScan = attachment.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);

                filesFound = GetFolderFiles(project, rule, pathToScan);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return filesFound;
        }
        /// <summary>
        /// The scanned folder is the external imports folder joined with the rule ID, for example a
        /// subfolder named "42" for rule 42.
        /// </summary>
        private VNAttachmentCollection GetExternalImportFolderFiles(VNProject project, ImportRule rule)
        {
            VNAttachmentCollection filesFound = null;
            try
            {
                string pathToScan = System.IO.Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), rule.ID.ToString());
                filesFound = GetFolderFiles(project, rule, pathToScan);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return filesFound;
        }

        /// <summary>
        /// Lists files from the top level of importFolder only, since GetFiles with a pattern does
        /// not recurse. All .xlsx files come first, then .xls, then .csv. Each file becomes a local
        /// attachment whose Name is the full path.
        /// </summary>
        private VNAttachmentCollection GetFolderFiles(VNProject project, ImportRule rule, string importFolder)
        {
            VNAttachmentCollection filesFound = null;
            try
            {
                string[] sourceFileExtensions = new string[] { EXT_XLSX, EXT_XLS, EXT_CSV };
                if (Directory.Exists(importFolder))
                {
                    MqEventLog.LogInformation("GetFolderFiles looking for files in " + importFolder);
                    foreach (string ext in sourceFileExtensions)
                    {
                        // GetFiles with "*.xls" uses Windows pattern matching, where a
                        // three-character extension also matches longer ones, so an .xlsx file
                        // listed under ".xls" is skipped there and read once, under ".xlsx".
                        foreach (string filePath in Directory.GetFiles(importFolder, "*" + ext))
                        {
                            if (!filePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) continue;
                            VNAttachment att = new VNAttachment(project)
                            {
                                Name = filePath,
                                Source = AttachmentSource.Local
                            };
                            MqEventLog.LogInformation("Found " + filePath);
                            // The collection is created only on the first match, so a null result
                            // means no file matched, the folder does not exist, or an error
                            // occurred.
                            if (filesFound == null) filesFound = new VNAttachmentCollection(project);
                            filesFound.Add(att);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return filesFound;
        }
    }
}
