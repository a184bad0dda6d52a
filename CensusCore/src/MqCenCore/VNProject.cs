using System;
using System.Data;
using System.IO;
using System.Linq;
using CensusCore;
using MqCenX20;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// An opened project, as the services and the web app use it.
    /// </summary>
    public partial class VNProject : ProjectManager
    {
        /// <summary>
        /// The template a project is made from; the value is its nTemplateID in tblProjects. Names with the same
        /// value are the one project under the names the parts use: the assets project, the users (accounts)
        /// project, and the configuration-items project that holds the import rules.
        /// </summary>
        public enum ProjTemplate
        {
            Assets = 2,
            Asset = 2,
            tAssets = 2,
            AdmAllTypes = 2,
            ComputerAsset = 2,
            dts = 4,
            ImportRules = 4,
            Setup = 4,
            ConfigurationItem = 4,
            Users = 8,
            AdmAccounts = 8,
            Software = 16
        }

        /// <summary>A feature a project has when tblProjectFeatures names it for the project.</summary>
        public enum ProjectFeature
        {
            hires
        }

        private readonly MqCensusSessionCore m_oSession;

        public VNProject(CMqProject oProject, MqCensusSessionCore oSession) : base(oProject, oSession)
        {
            m_oSession = oSession;
        }

        public int ID
        {
            get { return MqProject.ProjectID; }
        }

        public string Name
        {
            get { return MqProject.Name; }
        }

        public MqCensusSessionCore Session
        {
            get { return m_oSession; }
        }

        public DtsRecordCollection Records
        {
            get { return new DtsRecordCollection(this); }
        }

        public ProjTemplate TemplateID
        {
            get { return (ProjTemplate)MqCenUtilsNET.MqCenUtils.IfNullL(m_oSession.LicensesDataStore.ExecuteScalar("SELECT [nTemplateID] FROM [tblProjects] WHERE [nID] = ?", ID)); }
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }

        /// <summary>The project's own data store (tAssets) or the census's configuration store (tCAR).</summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType eType)
        {
            return eType == VNDataStore.DataStoreType.tCAR ? m_oSession.DataStore(eType) : new VNDataStore(DataStores.Item(cenDataStoreType.cenDat));
        }

        public bool SupportsFeature(ProjectFeature eFeature)
        {
            return m_oSession.LicensesDataStore.ExecuteScalar("SELECT 1 FROM [tblProjectFeatures] WHERE [nProjectID] = ? AND [tFeature] = ?", ID, eFeature.ToString()) != null;
        }

        /// <summary>The folder where the project's files are downloaded for work, beside its data store.</summary>
        public string DataFilesTempLocation
        {
            get
            {
                string sDatFile = DataStores.Item(cenDataStoreType.cenDat).FilePath;
                return Path.Combine(Path.GetDirectoryName(sDatFile), "Files_" + ID, ".temp");
            }
        }
    }

    /// <summary>The records of a project (its tblDts rows).</summary>
    public partial class DtsRecordCollection
    {
        private readonly VNProject m_oProject;

        internal DtsRecordCollection(VNProject oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>The record, or null when the project has none with that ID. All its fields are read either way.</summary>
        public DtsRecord GetRecord(int id, bool autoGetNonSysFields = true)
        {
            return First("[nID] = ?", id);
        }

        /// <summary>The first record whose field has this value, or null.</summary>
        public DtsRecord GetRecord(DeclaredDtsField oField, string sValue)
        {
            return First("[" + oField.Name + "] = ?", sValue);
        }

        /// <summary>The IDs of the records that meet the builder's conditions.</summary>
        public int[] GetIDs(SQLStatementBuilder oConditions)
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT [nID] FROM [tblDts]" + (oConditions.Where == "" ? "" : " WHERE " + oConditions.Where) + " ORDER BY [nID]", cenDataStoreType.cenDat, oConditions.Values).Tables[0];
            return oRows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
        }

        /// <summary>The named columns of the records that meet the condition (SQL text without values).</summary>
        public DataTable Get(string sWhere, string[] aFieldNames)
        {
            return m_oProject.ExecuteQuery("SELECT [" + string.Join("], [", aFieldNames) + "] FROM [tblDts]" + (sWhere == "" ? "" : " WHERE " + sWhere) + " ORDER BY [nID]").Tables[0];
        }

        /// <summary>Adds a record with these values; its new ID.</summary>
        public int Create(FieldValueCollection oValues)
        {
            int iID = MqCenUtilsNET.MqCenUtils.IfNullL(m_oProject.ExecuteQuery("SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblDts]").Tables[0].Rows[0][0]);
            m_oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID]) VALUES (?)", cenDataStoreType.cenDat, iID);
            GetRecord(iID).Update(oValues, false);
            return iID;
        }

        /// <summary>The ID of the first record that meets the condition (its values bound to its ? marks), or 0.</summary>
        public int FirstID(string sWhere, params object[] aValues)
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE " + sWhere + " ORDER BY [nID] LIMIT 1", cenDataStoreType.cenDat, aValues).Tables[0];
            return oRows.Rows.Count == 0 ? 0 : Convert.ToInt32(oRows.Rows[0][0]);
        }

        private DtsRecord First(string sWhere, object oValue)
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT * FROM [tblDts] WHERE " + sWhere + " ORDER BY [nID] LIMIT 1", cenDataStoreType.cenDat, oValue).Tables[0];
            if (oRows.Rows.Count == 0)
            {
                return null;
            }
            // The row's columns hold any value, as the record's fields may be written with values of another type.
            DataTable oRecord = oRows.Clone();
            foreach (DataColumn oColumn in oRecord.Columns)
            {
                oColumn.DataType = typeof(object);
            }
            oRecord.ImportRow(oRows.Rows[0]);
            return new DtsRecord(m_oProject, oRecord.Rows[0]);
        }
    }
}
