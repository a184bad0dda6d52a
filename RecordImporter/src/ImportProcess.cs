using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>Turns one source item of type S into a target entity T; U is the type of a page of the source.</summary>
    public interface IExternalEntityConverter<S, T, U>
    {
        FieldValueCollection AdditionalFieldValues { get; set; }
        bool BeforeStartImport(ImportProcess<S, T, U> importProcess);
        bool ValidateAdd(S sourceObj, ImportProcess<S, T, U> importProcess);
        T ImportOne(S source, ImportProcess<S, T, U> importProcess);
        void FillSpecificData(S source, T target);
        int GetExternalIDField();
        bool AfterPageImport(object request, ref U page);
        string GetCommonID(S sourceEntity);
    }

    /// <summary>Rewrites the rows ImportToDataTableConverter makes from source objects.</summary>
    public interface IImportRecordConverter
    {
        bool ConvertPropertiesInLowerLevels { get; }
        List<MappedField> RequiredMappedFields { get; set; }
        bool ValidateAddDataRow<T>(T sourceObject);
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);
    }

    public class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }
        public string LastItemProcessed { get; set; }
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }

        public void OnPageComplete()
        {
            CurrentPage++;
        }
    }

    /// <summary>
    /// One run of an import rule into a project: it starts the rule's run (counters and log), lets the converter
    /// prepare, imports each source item through the converter page by page, and ends the run. With
    /// UseImportContinuation, the pages an unfinished earlier run already wrote are skipped, the resume point is
    /// saved after each page and cleared at the end.
    /// </summary>
    public class ImportProcess<S, T, U>
    {
        private const int PAGE_SIZE = 100;

        public ImportProcess(VNProject project, ImportRule rule, ImportProcessParameters parameters)
        {
            Project = project;
            RuleDefinition = rule;
            Parameters = parameters ?? new ImportProcessParameters();
            Parameters.ImportNewItemsAndSync = rule.ImportNewItemsAndSync;
            _profiler = new Profiler(MqEventLog.CurrentLogLevel >= (int)MqEventLog.EventLogLevel.Debug);
            Progress = new ProgressOfItemsProcessed { PageSize = PAGE_SIZE };
        }

        public VNProject Project { get; private set; }
        public ImportRule RuleDefinition { get; private set; }
        public ImportProcessParameters Parameters { get; private set; }
        public IExternalEntityConverter<S, T, U> Converter { get; private set; }
        public ProgressOfItemsProcessed Progress { get; private set; }
        public Profiler _profiler;

        /// <summary>Imports the rows of a table: initConverter prepares the converter for it, then each row goes to the converter as a source item.</summary>
        public bool Import(DataTable table, ImportProcessParameters parameters, IExternalEntityConverter<S, T, U> converter, Func<DataTable, ImportProcess<S, T, U>, bool> initConverter)
        {
            Parameters = parameters ?? Parameters;
            Converter = converter;
            return ImportTables(new[] { table }, row =>
            {
                S source = row is S item ? item : (S)Activator.CreateInstance(typeof(S), row);
                return Converter.ValidateAdd(source, this) ? Converter.ImportOne(source, this) : default(T);
            }, initConverter);
        }

        /// <summary>Imports the rows of each file that getData reads; processRow imports one row through its converter.</summary>
        public bool Import(VNAttachmentCollection files, Func<string, bool, DataTable> getData, Func<DataRow, ImportProcess<S, T, U>, T> processRow)
        {
            Converter = Converter ?? processRow.Target as IExternalEntityConverter<S, T, U>;
            return ImportTables(files.Select(f => getData(f.Name, true)).Where(t => t != null), row => processRow(row, this), null);
        }

        /// <summary>
        /// Imports a paged source from its first page: the items are the page's list of S; after each page the converter's
        /// AfterPageImport fetches the next one into page and says whether there is one.
        /// </summary>
        public bool Import(object request, ref U page, IExternalEntityConverter<S, T, U> converter)
        {
            Converter = converter;
            bool result = false;
            try
            {
                if (Parameters.ResetCountersOnStart)
                {
                    RuleDefinition.InitializeImport(Parameters.EraseLogOnStart);
                }
                if (!Converter.BeforeStartImport(this))
                {
                    return false;
                }
                do
                {
                    U current = page;
                    IEnumerable<S> items = current.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.GetValue(current)).OfType<IEnumerable<S>>().FirstOrDefault() ?? new S[0];
                    foreach (S item in items.Where(i => Converter.ValidateAdd(i, this)))
                    {
                        Converter.ImportOne(item, this);
                        RuleDefinition.TotalProcessed++;
                    }
                    Progress.TotalProcessed = RuleDefinition.TotalProcessed;
                    Progress.OnPageComplete();
                }
                while (Converter.AfterPageImport(request, ref page));
                RuleDefinition.CommitLog(Parameters.LogNumber, Parameters.FirstLogHeader);
                result = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        private bool ImportTables(IEnumerable<DataTable> tables, Func<DataRow, T> importRow, Func<DataTable, ImportProcess<S, T, U>, bool> initConverter)
        {
            bool result = false;
            try
            {
                if (Parameters.ResetCountersOnStart)
                {
                    RuleDefinition.InitializeImport(Parameters.EraseLogOnStart);
                }
                if (!Converter.BeforeStartImport(this))
                {
                    RuleDefinition.Logger.LogInformation("The converter does not import rule " + RuleDefinition.Name);
                    return false;
                }
                ImportContinuation continuation = Parameters.UseImportContinuation ? new ImportContinuation(RuleDefinition, Project) : null;
                bool resume = continuation != null && !continuation.LastImportFullyCompleted();
                int tableNumber = 0;
                foreach (DataTable table in tables)
                {
                    tableNumber++;
                    if (initConverter != null && !initConverter(table, this))
                    {
                        continue;
                    }
                    List<DataRow> rows = table.Rows.Cast<DataRow>().ToList();
                    for (int first = 0; first < rows.Count; first += PAGE_SIZE)
                    {
                        List<DataRow> page = rows.Skip(first).Take(PAGE_SIZE).ToList();
                        // Items are numbered by table and row, so their IDs sort in the order they are imported.
                        string lastItem = tableNumber.ToString("D4") + "." + (first + page.Count).ToString("D9");
                        Progress.OnPageComplete();
                        if (resume && continuation.IsPageAlreadyProcessed(lastItem, Progress))
                        {
                            continue;
                        }
                        foreach (DataRow row in page)
                        {
                            importRow(row);
                            RuleDefinition.TotalProcessed++;
                        }
                        Progress.TotalProcessed = RuleDefinition.TotalProcessed;
                        Progress.LastItemProcessed = lastItem;
                        if (continuation != null)
                        {
                            FieldValueCollection saveFlds = RuleDefinition.DtsRecord.FieldValuesToSave();
                            continuation.SetResumePoint(lastItem, saveFlds);
                            saveFlds.Add(ConfigurationItem.DtsFields.Total_Processed, RuleDefinition.TotalProcessed);
                            RuleDefinition.DtsRecord.Update(saveFlds);
                        }
                    }
                }
                if (continuation != null)
                {
                    FieldValueCollection saveFlds = RuleDefinition.DtsRecord.FieldValuesToSave();
                    continuation.ClearResumePoint(saveFlds);
                    RuleDefinition.DtsRecord.Update(saveFlds);
                }
                RuleDefinition.FinalizeImport(Parameters.LogNumber);
                RuleDefinition.SetLastRunData(Parameters.LogNumber);
                result = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            _profiler.Finish();
            return result;
        }
    }
}
