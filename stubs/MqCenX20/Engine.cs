// Stand-in for the census engine's MqCenX20 COM server: sessions, projects, records and sub-records over the
// SQLite data stores of a census folder. It is a plain stand-in for the host program, not the product's engine.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Mono.Data.Sqlite;
using MqCenInt;
using MqDBTools404;

namespace MqCenX20
{
    /// <summary>SQL on one data store, values as parameters.</summary>
    internal static class Db
    {
        public static DataTable Query(CMqDataStore oStore, string sSQL, params object[] aValues)
        {
            using (var oConn = new SqliteConnection(oStore.ConnectionString))
            using (var oCmd = Command(oConn, sSQL, aValues))
            using (var oAdapter = new SqliteDataAdapter(oCmd))
            {
                var oTable = new DataTable();
                oAdapter.Fill(oTable);
                return oTable;
            }
        }

        public static int Execute(CMqDataStore oStore, string sSQL, params object[] aValues)
        {
            using (var oConn = new SqliteConnection(oStore.ConnectionString))
            using (var oCmd = Command(oConn, sSQL, aValues))
            {
                return oCmd.ExecuteNonQuery();
            }
        }

        public static int NextID(CMqDataStore oStore, string sTable, string sIDField)
        {
            var oMax = Query(oStore, "SELECT MAX([" + sIDField + "]) FROM [" + sTable + "]").Rows[0][0];
            return oMax == DBNull.Value ? 1 : Convert.ToInt32(oMax) + 1;
        }

        /// <summary>Inserts a row of the given column values with a new ID in sIDField; returns the ID.</summary>
        public static int Insert(CMqDataStore oStore, string sTable, string sIDField, IDictionary<string, object> oValues)
        {
            int iID = NextID(oStore, sTable, sIDField);
            oValues[sIDField] = iID;
            string sCols = string.Join(", ", oValues.Keys.Select(k => "[" + k + "]"));
            string sParams = string.Join(", ", oValues.Keys.Select(k => "?"));
            Execute(oStore, "INSERT INTO [" + sTable + "] (" + sCols + ") VALUES (" + sParams + ")", oValues.Values.ToArray());
            return iID;
        }

        /// <summary>Decodes the engine's "fieldID=value;fieldID=value" record information into column values.</summary>
        public static Dictionary<string, object> RecordInfo(string sInfo, CMqFieldCollection oFields, string sTable)
        {
            var oValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string sPair in (sInfo ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] aParts = sPair.Split(new[] { '=' }, 2);
                int iFieldID;
                CMqField oField = int.TryParse(aParts[0], out iFieldID) ? oFields.Item(iFieldID) : null;
                if (oField != null && aParts.Length == 2 && string.Equals(oField.TableName, sTable, StringComparison.OrdinalIgnoreCase))
                {
                    oValues[oField.FieldName] = Uri.UnescapeDataString(aParts[1]);
                }
            }
            return oValues;
        }

        /// <summary>Copies a row under a new ID, with other column values laid over it.</summary>
        public static int CopyRow(CMqDataStore oStore, string sTable, string sIDField, int iFromID, IDictionary<string, object> oOverrides)
        {
            DataTable oRows = Query(oStore, "SELECT * FROM [" + sTable + "] WHERE [" + sIDField + "] = ?", iFromID);
            if (oRows.Rows.Count == 0)
            {
                return 0;
            }
            var oValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn oCol in oRows.Columns)
            {
                oValues[oCol.ColumnName] = oRows.Rows[0][oCol];
            }
            foreach (var oPair in oOverrides)
            {
                oValues[oPair.Key] = oPair.Value;
            }
            return Insert(oStore, sTable, sIDField, oValues);
        }

        private static SqliteCommand Command(SqliteConnection oConn, string sSQL, object[] aValues)
        {
            oConn.Open();
            var oCmd = oConn.CreateCommand();
            oCmd.CommandText = sSQL;
            foreach (object oValue in aValues)
            {
                oCmd.Parameters.Add(new SqliteParameter { Value = oValue ?? DBNull.Value });
            }
            return oCmd;
        }
    }

    public class CMqSessionInfoClass : CMqSessionInfo
    {
        public string DEFAULT_SESSION_INFO_FILE_NAME
        {
            get { return "CenInfoSession.xml"; }
        }

        /// <summary>The session-info file at the candidate path, or else the nearest one in the folders above it.</summary>
        public string GetCenSessionXMLPath(ref string CandidatePath)
        {
            string sDir = Path.GetDirectoryName(CandidatePath);
            string sName = Path.GetFileName(CandidatePath);
            while (!string.IsNullOrEmpty(sDir))
            {
                string sPath = Path.Combine(sDir, sName);
                if (File.Exists(sPath))
                {
                    return sPath;
                }
                sDir = Path.GetDirectoryName(sDir);
            }
            throw new FileNotFoundException("No session information file " + sName + " was found.", CandidatePath);
        }

        /// <summary>The census folder that a session-info file names (a relative one is taken from the file's folder).</summary>
        internal static string GetCensusFolder(string sSessionInfoFile)
        {
            var oDoc = new XmlDocument();
            oDoc.Load(sSessionInfoFile);
            XmlNode oNode = oDoc.SelectSingleNode("/CenSessionInfo/CensusFolder");
            if (oNode == null)
            {
                throw new InvalidDataException("The session information file " + sSessionInfoFile + " names no CensusFolder.");
            }
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sSessionInfoFile)), oNode.InnerText.Trim());
        }

        /// <summary>The provider of the census's project stores: a cenProviderType name in the Provider attribute of CensusFolder, Jet when there is none.</summary>
        internal static cenProviderType GetProvider(string sSessionInfoFile)
        {
            var oDoc = new XmlDocument();
            oDoc.Load(sSessionInfoFile);
            XmlNode oAttr = oDoc.SelectSingleNode("/CenSessionInfo/CensusFolder/@Provider");
            return oAttr == null ? cenProviderType.cenJetDataStore : (cenProviderType)Enum.Parse(typeof(cenProviderType), oAttr.Value);
        }
    }

    public class CMqCensusSessionClass : CMqCensusSession, IMqSecurityContext
    {
        private string m_sUser = "";
        private string m_sCensusFolder;
        private cenProviderType m_eProvider;
        private CMqDataStoreCollection m_oStores;
        private CMqProjectClass m_oProject;

        public CMqCensusSessionClass()
        {
            Authenticate = true;
        }

        /// <summary>0 logs on with the user's password; 2 (token) and 4 (signature) trust a caller that checked the user already.</summary>
        public int LogonType { get; set; }
        /// <summary>False opens a trusted session: the user must exist, the password is not checked.</summary>
        public bool Authenticate { get; set; }
        public int UserID { get; private set; }

        public bool OpenSession(ref string User, ref string Password, ref object SessionInfoFile, ref string RegistryProfile)
        {
            string sFolder = CMqSessionInfoClass.GetCensusFolder(Convert.ToString(SessionInfoFile));
            var oUsers = new CMqDataStore(cenDataStoreType.cenUsers, Path.Combine(sFolder, "Users.db"));
            DataTable oRows = Db.Query(oUsers, "SELECT [nID], [tPassword] FROM [tblUser] WHERE [tUserName] = ?", User);
            if (oRows.Rows.Count == 0)
            {
                return false;
            }
            if (Authenticate && LogonType == 0)
            {
                string sStored = Convert.ToString(oRows.Rows[0]["tPassword"]);
                string sPassword = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sStored));
                if (sPassword != (Password ?? ""))
                {
                    return false;
                }
            }
            m_sCensusFolder = sFolder;
            m_eProvider = CMqSessionInfoClass.GetProvider(Convert.ToString(SessionInfoFile));
            m_sUser = User;
            UserID = Convert.ToInt32(oRows.Rows[0]["nID"]);
            m_oStores = new CMqDataStoreCollection(new[]
            {
                new CMqDataStore(cenDataStoreType.cenLicenses, Path.Combine(sFolder, "Licenses.db")),
                oUsers,
                new CMqDataStore(cenDataStoreType.cenCensusWeb, Path.Combine(sFolder, "CensusWeb.db"))
            });
            return true;
        }

        public void CloseSession()
        {
            if (m_oProject != null)
            {
                m_oProject.CloseProject();
            }
            if (m_oStores != null)
            {
                var eAttrib = cenDataStoreAttribute.cenActiveADOConn;
                m_oStores.CloseAllConnections(ref eAttrib);
            }
            m_oStores = null;
            m_sUser = "";
        }

        public CMqProject OpenProject(ref object ProjectName, ref bool ServerFiles)
        {
            if (m_oStores == null)
            {
                throw new InvalidOperationException("The session is not open.");
            }
            var oLicenses = m_oStores.Item(cenDataStoreType.cenLicenses);
            DataTable oRows = ProjectName is int
                ? Db.Query(oLicenses, "SELECT [nID], [tName] FROM [tblProjects] WHERE [nID] = ?", ProjectName)
                : Db.Query(oLicenses, "SELECT [nID], [tName] FROM [tblProjects] WHERE [tName] = ?", Convert.ToString(ProjectName));
            if (oRows.Rows.Count == 0)
            {
                throw new ArgumentException("The project " + ProjectName + " does not exist.");
            }
            int iID = Convert.ToInt32(oRows.Rows[0]["nID"]);
            var oDat = new CMqDataStore(cenDataStoreType.cenDat, Path.Combine(m_sCensusFolder, "Project_" + iID + ".db"), m_eProvider);
            m_oProject = new CMqProjectClass(this, iID, Convert.ToString(oRows.Rows[0]["tName"]), new CMqDataStoreCollection(new[] { oDat }.Concat(m_oStores.Cast<CMqDataStore>())));
            return m_oProject;
        }

        internal void ProjectClosed(CMqProjectClass oProject)
        {
            if (m_oProject == oProject)
            {
                m_oProject = null;
            }
        }

        public string User
        {
            get { return m_sUser; }
        }

        public CMqDataStoreCollection DataStores
        {
            get { return m_oStores; }
        }

        public CMqProject CurrentProject
        {
            get { return m_oProject; }
        }

        public object Authenticator
        {
            get { return this; }
        }
    }

    public class CMqProjectClass : CMqProject
    {
        private readonly CMqCensusSessionClass m_oSession;
        private readonly CMqDataStoreCollection m_oStores;
        private CMqFieldCollection m_oFields;

        internal CMqProjectClass(CMqCensusSessionClass oSession, int iID, string sName, CMqDataStoreCollection oStores)
        {
            m_oSession = oSession;
            ProjectID = iID;
            Name = sName;
            m_oStores = oStores;
        }

        public int ProjectID { get; private set; }
        public string Name { get; private set; }

        public void CloseProject()
        {
            m_oStores.Item(cenDataStoreType.cenDat).CloseConnection();
            m_oSession.ProjectClosed(this);
        }

        public CMqDataStoreCollection GetAllDataStores()
        {
            return m_oStores;
        }

        public CMqDataStoreCollection DataStores
        {
            get { return m_oStores; }
        }

        public CMqFieldCollection Fields
        {
            get
            {
                if (m_oFields == null)
                {
                    DataTable oRows = Db.Query(m_oStores.Item(cenDataStoreType.cenDat), "SELECT * FROM [tblFields] ORDER BY [nID]");
                    m_oFields = new CMqFieldCollection(oRows.Rows.Cast<DataRow>().Select(r => new CMqField
                    {
                        FieldID = Convert.ToInt32(r["nID"]),
                        FieldName = Convert.ToString(r["tFieldName"]),
                        Caption = Convert.ToString(r["tCaption"]),
                        OriginalFieldCaption = Convert.ToString(r["tGlobalID"]),
                        TableName = Convert.ToString(r["tTableName"]),
                        TableDSType = (cenDataStoreType)Convert.ToInt32(r["nDataStoreType"]),
                        Where = Convert.ToString(r["tWhere"]),
                        DataType = r.Table.Columns.Contains("nDataType") && r["nDataType"] != DBNull.Value ? Convert.ToInt32(r["nDataType"]) : 0,
                        Choices = r.Table.Columns.Contains("tChoices") ? Convert.ToString(r["tChoices"]) : "",
                        DataStore = m_oStores.Item(cenDataStoreType.cenDat)
                    }));
                }
                return m_oFields;
            }
        }

        public object Record
        {
            get { return new CMqERecordsMgrClass(this); }
        }
    }

    /// <summary>The project's records manager: copies a record of tblDts.</summary>
    public class CMqERecordsMgrClass : IMqERecordsMgr
    {
        private readonly CMqProjectClass m_oProject;

        internal CMqERecordsMgrClass(CMqProjectClass oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>Copies the record lngCopyFromID to a new one, with the "fieldID=value;…" values laid over it; returns the new ID.</summary>
        public int Copy(int lngCopyFromID, string strRecordInformation = "")
        {
            var oValues = Db.RecordInfo(strRecordInformation, m_oProject.Fields, "tblDts");
            return Db.CopyRow(m_oProject.DataStores.Item(cenDataStoreType.cenDat), "tblDts", "nID", lngCopyFromID, oValues);
        }
    }

    /// <summary>The rows of one sub-record table (a field's TableName) that belong to one record.</summary>
    public class CMqSubRecord : IMqSubRecord
    {
        private const string FLD_COMPOSITE_ID = "nCompositeID";
        private const string FLD_ID = "nID";
        private int m_iParentID;
        private CMqField m_oSubRecField;
        private CMqFieldCollection m_oFields;
        private CMqDataStore m_oStore;

        public void Init(int lngParentRecordID, CMqField oSubRecField, IMqCenApp oCenApp, _CMqProject oProject, CMqFieldCollection oFields, object oSecurityContext)
        {
            m_iParentID = lngParentRecordID;
            m_oSubRecField = oSubRecField;
            m_oFields = oFields;
            m_oStore = oProject.DataStores.Item(oSubRecField.TableDSType);
        }

        /// <summary>Adds a sub-record from "fieldID=value;…"; returns its ID, 0 when nothing was added.</summary>
        public int Add(string strRecordInformation)
        {
            var oValues = Db.RecordInfo(strRecordInformation, m_oFields, m_oSubRecField.TableName);
            oValues.Remove(FLD_COMPOSITE_ID);
            if (oValues.Count == 0)
            {
                return 0;
            }
            oValues[FLD_ID] = m_iParentID;
            return Db.Insert(m_oStore, m_oSubRecField.TableName, FLD_COMPOSITE_ID, oValues);
        }

        public bool DELETE(int lngSubRecordID)
        {
            return Db.Execute(m_oStore, "DELETE FROM [" + m_oSubRecField.TableName + "] WHERE [" + FLD_COMPOSITE_ID + "] = ? AND [" + FLD_ID + "] = ?", lngSubRecordID, m_iParentID) > 0;
        }

        /// <summary>Copies the sub-record lngBaseSubRecordID to the record lngNewBaseRecordID; returns the new sub-record's ID.</summary>
        public int Copy(int lngNewBaseRecordID, int lngBaseSubRecordID, object arrFieldsToSkip)
        {
            var oValues = new Dictionary<string, object> { { FLD_ID, lngNewBaseRecordID } };
            return Db.CopyRow(m_oStore, m_oSubRecField.TableName, FLD_COMPOSITE_ID, lngBaseSubRecordID, oValues);
        }
    }

    /// <summary>Reads a setting (a row of tblSettings) once and keeps it.</summary>
    public class CMqSettingClass
    {
        private readonly Dictionary<cenSetting, string> m_oCache = new Dictionary<cenSetting, string>();

        public string GetSettingValue(ref ADODB.Connection oConn, ref cenSetting eSetting)
        {
            string sValue;
            if (!m_oCache.TryGetValue(eSetting, out sValue))
            {
                var oCmd = new ADODB.Command();
                oCmd.ActiveConnection = oConn;
                oCmd.CommandText = "SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?";
                oCmd.CommandType = ADODB.CommandTypeEnum.adCmdText;
                oCmd.Parameters.Append(oCmd.CreateParameter("nID", ADODB.DataTypeEnum.adInteger, ADODB.ParameterDirectionEnum.adParamInput, 4, (int)eSetting));
                object oAffected;
                object oParams = Type.Missing;
                ADODB.Recordset oRs = oCmd.Execute(out oAffected, ref oParams, (int)ADODB.CommandTypeEnum.adCmdText);
                sValue = oRs.EOF || oRs.Fields[0].Value == DBNull.Value ? "" : Convert.ToString(oRs.Fields[0].Value);
                oRs.Close();
                m_oCache[eSetting] = sValue;
            }
            return sValue;
        }
    }
}
