// Stand-in for the census engine's MqDBTools404 COM library (data stores and field definitions):
// each data store is one SQLite file of the census folder, created from CensusCore/db/ when missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace MqDBTools404
{
    public enum cenDSConnectionReturnEnum { cenDSReturnConnection = 0, cenDSEnsureOpenConnection = 1 }

    public enum cenDataStoreType { cenDat = 1, cenUsers = 2, cenLicenses = 3, cenCensusWeb = 4 }

    public enum cenDataStoreAttribute { cenActiveADOConn = 1, cenActiveDAOConn = 2 }

    public enum cenProviderType { cenJetDataStore = 1, cenSQLServerDataStore = 2 }

    public enum cenRecordsetOptionEnum { cenAsyncFetchNonBlocking = 64 }

    public class CMqDataStore
    {
        private ADODB.Connection m_oConn;

        public CMqDataStore() { }

        public CMqDataStore(cenDataStoreType type, string filePath, cenProviderType provider = cenProviderType.cenJetDataStore)
        {
            DataStoreType = type;
            FilePath = filePath;
            ProviderType = provider;
            EnsureCreated();
        }

        public cenDataStoreType DataStoreType { get; set; }
        public string FilePath { get; set; }
        public cenProviderType ProviderType { get; set; }

        /// <summary>The table that holds the store's main rows.</summary>
        public string MainDataTable
        {
            get { return DataStoreType == cenDataStoreType.cenUsers ? "tblUser" : DataStoreType == cenDataStoreType.cenDat ? "tblDts" : ""; }
        }

        public string ConnectionString
        {
            get { return "Data Source=" + FilePath + ";Version=3;"; }
        }

        public ADODB.Connection GetConnection(ref cenDSConnectionReturnEnum mode)
        {
            if (m_oConn == null)
            {
                m_oConn = new ADODB.Connection();
                m_oConn.ConnectionString = ConnectionString;
            }
            if (m_oConn.State == 0)
            {
                m_oConn.Open();
            }
            return m_oConn;
        }

        public void CloseConnection()
        {
            if (m_oConn != null && m_oConn.State != 0)
            {
                m_oConn.Close();
            }
        }

        /// <summary>A missing store is created from the schema that ships with the main code.</summary>
        private void EnsureCreated()
        {
            if (File.Exists(FilePath))
            {
                return;
            }
            string sSchema = SchemaFile(DataStoreType.ToString().Substring(3) + ".sql");
            SqliteConnection.CreateFile(FilePath);
            using (var oConn = new SqliteConnection(ConnectionString))
            using (var oCmd = oConn.CreateCommand())
            {
                oConn.Open();
                oCmd.CommandText = File.ReadAllText(sSchema);
                oCmd.ExecuteNonQuery();
            }
        }

        private static string SchemaFile(string sName)
        {
            var aDirs = new[] { Path.GetDirectoryName(typeof(CMqDataStore).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin") };
            foreach (string sDir in aDirs)
            {
                string sPath = Path.Combine(sDir, "db", sName);
                if (File.Exists(sPath))
                {
                    return sPath;
                }
            }
            throw new FileNotFoundException("The schema " + sName + " was not found beside the program.");
        }
    }

    public class CMqDataStoreCollection : IEnumerable
    {
        private readonly List<CMqDataStore> m_lstStores;

        public CMqDataStoreCollection(IEnumerable<CMqDataStore> stores)
        {
            m_lstStores = stores.ToList();
        }

        public int Count
        {
            get { return m_lstStores.Count; }
        }

        public CMqDataStore Item(cenDataStoreType type)
        {
            return m_lstStores.FirstOrDefault(s => s.DataStoreType == type);
        }

        public ADODB.Connection GetDatConnection()
        {
            var eMode = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            return Item(cenDataStoreType.cenDat).GetConnection(ref eMode);
        }

        public void CloseAllConnections(ref cenDataStoreAttribute which)
        {
            // The stand-in keeps ADO connections only; there is no DAO.
            if (which == cenDataStoreAttribute.cenActiveADOConn)
            {
                m_lstStores.ForEach(s => s.CloseConnection());
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstStores.GetEnumerator();
        }
    }

    /// <summary>A field definition: a row of the project's tblFields.</summary>
    public class CMqField
    {
        public int FieldID { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public string OriginalFieldCaption { get; set; }
        public string TableName { get; set; }
        public cenDataStoreType TableDSType { get; set; }
        public string Where { get; set; }
        /// <summary>The field's nDataType and the tChoices of a choice field.</summary>
        public int DataType { get; set; }
        public string Choices { get; set; }
        /// <summary>The store whose tblFields holds the definition.</summary>
        public CMqDataStore DataStore { get; set; }
    }

    public class CMqFieldCollection : IEnumerable
    {
        private readonly List<CMqField> m_lstFields;

        public CMqFieldCollection(IEnumerable<CMqField> fields)
        {
            m_lstFields = fields.ToList();
        }

        public int Count
        {
            get { return m_lstFields.Count; }
        }

        public CMqField Item(int fieldID)
        {
            return m_lstFields.FirstOrDefault(f => f.FieldID == fieldID);
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstFields.GetEnumerator();
        }
    }
}
