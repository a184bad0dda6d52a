// Stand-in for Microsoft's ADODB interop library (ADO): hands on to SQLite through Mono.Data.Sqlite.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace ADODB
{
    public class Connection
    {
        private SqliteConnection m_oConn;

        public string ConnectionString { get; set; } = "";

        public int State
        {
            get { return m_oConn != null && m_oConn.State == ConnectionState.Open ? 1 : 0; }
        }

        internal SqliteConnection SqliteConnection
        {
            get
            {
                if (State != 1)
                    throw new InvalidOperationException("Operation is not allowed when the object is closed.");
                return m_oConn;
            }
        }

        /// <summary>
        /// UserID, Password and Options are ignored here; ADO passes the first two to the
        /// provider's login.
        /// </summary>
        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            if (State == 1)
                throw new InvalidOperationException("Operation is not allowed when the object is open.");
            if (!string.IsNullOrEmpty(ConnectionString))
                this.ConnectionString = ConnectionString;

            m_oConn = new SqliteConnection(this.ConnectionString);
            m_oConn.Open();
        }

        /// <summary>
        /// Closing a closed connection does nothing here, while ADO raises an error.
        /// </summary>
        public void Close()
        {
            if (m_oConn != null)
            {
                m_oConn.Dispose();
                m_oConn = null;
            }
        }

        public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            using (SqliteCommand oCmd = new SqliteCommand(CommandText, SqliteConnection))
            {
                Recordset oRs = new Recordset();
                RecordsAffected = oRs.Fill(this, CommandText, oCmd);
                return oRs;
            }
        }
    }
}
