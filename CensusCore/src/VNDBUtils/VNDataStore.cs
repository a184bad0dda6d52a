using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;
using MqDBTools404;

namespace VNDBUtils
{
    /// <summary>
    /// .NET access to one of the engine's data stores, through the store's own connection string.
    /// </summary>
    public class VNDataStore
    {
        /// <summary>tCAR: the census's configuration store (the licences store); tAssets: a project's own data store.</summary>
        public enum DataStoreType
        {
            tCAR,
            tAssets,
            DB,
            NameValueCache
        }

        private readonly CMqDataStore m_oDataStore;

        public VNDataStore(CMqDataStore oDataStore)
        {
            m_oDataStore = oDataStore;
        }

        public CMqDataStore MQDataStore
        {
            get { return m_oDataStore; }
        }

        public string MainDataTable
        {
            get { return m_oDataStore.MainDataTable; }
        }

        /// <summary>Runs the SQL, its values bound to its ? marks; rows it returns come back as the first table of the DataSet.</summary>
        public DataSet ExecuteQuery(string sSQL, params object[] aValues)
        {
            using (var oConn = new SqliteConnection(m_oDataStore.ConnectionString))
            using (var oAdapter = new SqliteDataAdapter(Command(sSQL, oConn, aValues)))
            {
                var oDS = new DataSet();
                oAdapter.Fill(oDS);
                if (oDS.Tables.Count == 0)
                {
                    oDS.Tables.Add();
                }
                return oDS;
            }
        }

        /// <summary>Runs the builder's statement with its values.</summary>
        public DataSet ExecuteQuery(SQLStatementBuilder oSQL)
        {
            return ExecuteQuery(oSQL.GetSQL(), oSQL.Values);
        }

        /// <summary>Runs the builder's statement (an UPDATE) with its values; the number of rows it changed.</summary>
        public int ExecuteNonQuery(SQLStatementBuilder oSQL)
        {
            using (var oConn = new SqliteConnection(m_oDataStore.ConnectionString))
            using (var oCmd = Command(oSQL.GetSQL(), oConn, oSQL.Values))
            {
                oConn.Open();
                return oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>The first column of the first row, or null when there is no row.</summary>
        public object ExecuteScalar(string sSQL, params object[] aValues)
        {
            using (var oConn = new SqliteConnection(m_oDataStore.ConnectionString))
            using (var oCmd = Command(sSQL, oConn, aValues))
            {
                oConn.Open();
                object oValue = oCmd.ExecuteScalar();
                return oValue == DBNull.Value ? null : oValue;
            }
        }

        /// <summary>The rows of the SQL; the values that SQLStatementBuilder.GetSQL kept for this text are bound to its ? marks.</summary>
        public IEnumerable<VNDataRow> ExecuteQuery_GetRows(string sSQL)
        {
            return ExecuteQuery(sSQL, SQLStatementBuilder.ValuesOf(sSQL)).Tables[0].Rows.Cast<DataRow>().Select(r => new VNDataRow(r)).ToList();
        }

        /// <summary>The first column of the first row as an int, -5555 when there is no row (values bound as in ExecuteQuery_GetRows).</summary>
        public int Execute_GetID(string sSQL)
        {
            object oValue = ExecuteScalar(sSQL, SQLStatementBuilder.ValuesOf(sSQL));
            return oValue == null ? -5555 : Convert.ToInt32(oValue);
        }

        private static SqliteCommand Command(string sSQL, SqliteConnection oConn, object[] aValues)
        {
            var oCmd = new SqliteCommand(sSQL, oConn);
            foreach (object oValue in aValues)
            {
                oCmd.Parameters.Add(new SqliteParameter { Value = oValue ?? DBNull.Value });
            }
            return oCmd;
        }
    }
}
