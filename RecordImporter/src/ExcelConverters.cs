using System.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>The base of the converters that prepare the rows of an Excel table before they are imported.</summary>
    class ExcelDataConverter
    {
    }

    /// <summary>Imports the user rows of an Excel table through the rule's users import.</summary>
    public class ExcelUserConverter : IExternalEntityConverter<VNUser, AccountBase, DataTable>
    {
        private readonly VNProject _project;
        private readonly UserImportRule _userImport;
        private DataTable _convertedTable;

        public ExcelUserConverter(VNProject project, ImportRule rule)
        {
            _project = project;
            _userImport = new UserImportRule(project.Session, rule);
        }

        public FieldValueCollection AdditionalFieldValues { get; set; }

        /// <summary>Resolves the table's locations, organizations and roles (see ExcelUsersDataConverter).</summary>
        public bool InitConverter(DataTable table, ImportProcess<VNUser, AccountBase, DataTable> importProcess)
        {
            new ExcelUsersDataConverter().ConvertAll(table, _project.Session, importProcess.RuleDefinition);
            _convertedTable = table;
            return true;
        }

        /// <summary>Imports one row; the rows of a table are converted before its first row is imported.</summary>
        public AccountBase ProcessRow(DataRow row, ImportProcess<VNUser, AccountBase, DataTable> importProcess)
        {
            if (row.Table != _convertedTable)
            {
                InitConverter(row.Table, importProcess);
            }
            return ImportOne(new VNUser(row), importProcess);
        }

        /// <summary>Only a rule that imports users is run by this converter.</summary>
        public bool BeforeStartImport(ImportProcess<VNUser, AccountBase, DataTable> importProcess)
        {
            return importProcess.RuleDefinition.EntityType == ImportRule.ImportEntityType.Users;
        }

        public bool ValidateAdd(VNUser sourceObj, ImportProcess<VNUser, AccountBase, DataTable> importProcess)
        {
            return true;
        }

        public AccountBase ImportOne(VNUser source, ImportProcess<VNUser, AccountBase, DataTable> importProcess)
        {
            return _userImport.ImportRow(source.Row, null);
        }

        public void FillSpecificData(VNUser source, AccountBase target)
        {
        }

        public int GetExternalIDField()
        {
            return UserAccount.DtsFields.ExternalID.ID;
        }

        public bool AfterPageImport(object request, ref DataTable page)
        {
            return true;
        }

        public string GetCommonID(VNUser sourceEntity)
        {
            return "";
        }
    }

    /// <summary>Imports the asset rows of an Excel table through the asset converter.</summary>
    public class ExcelAssetConverter : AssetConverter<DataRow, DataTable>
    {
        public ExcelAssetConverter(VNProject project, ImportRule rule) : base(project.Session, rule)
        {
        }

        public bool InitConverter(DataTable table, ImportProcess<DataRow, AssetBase, DataTable> importProcess)
        {
            return true;
        }

        public AssetBase ProcessRow(DataRow row, ImportProcess<DataRow, AssetBase, DataTable> importProcess)
        {
            return ValidateAdd(row, importProcess) ? ImportOne(row, importProcess) : null;
        }

        /// <summary>A rule that imports users is not run by this converter.</summary>
        public override bool BeforeStartImport(ImportProcess<DataRow, AssetBase, DataTable> importProcess)
        {
            return importProcess.RuleDefinition.EntityType != ImportRule.ImportEntityType.Users && base.BeforeStartImport(importProcess);
        }

        /// <summary>The external ID is the mapped ExternalID column, else the rule's unique-fields column.</summary>
        public override void FillSpecificData(DataRow source, AssetBase target)
        {
            MappedDataRow row = new MappedDataRow(ImpRuleDefinition.MappedFields, source);
            target.ExternalID = row.Get(Asset.DtsFields.ExternalID);
            if (string.IsNullOrEmpty(target.ExternalID) && !string.IsNullOrEmpty(ImpRuleDefinition.UniqueFields))
            {
                target.ExternalID = row.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
            }
        }
    }
}
