/*
 * Holds custom query definitions read from tblSystemCustomQueries. Query is a plain holder of ID,
 * caption, default layout and default sort, and QueryCollection keeps these in a Scripting
 * Dictionary keyed by the boxed ID. Load adds one Query for each row whose ID is not yet present,
 * so calling it again only adds new IDs and never updates existing ones. Item looks a query up by
 * ID and returns null when it is absent or on error.
 */
using ADODB;
using CensusCore.Interfaces;
using MqCenUtilsNET;
using MqCenUtils = MqCenUtilsNET.MqCenUtils;
using MqDBTools404;
using MqUtilsNET;
using Scripting;
using System;
using System.Runtime.InteropServices;

namespace CensusCore
{
    /// <summary>
    /// Filled only through its setters by QueryCollection.Load; the numbers default to 0 and the
    /// caption to empty text.
    /// </summary>
    [Guid("29B0E847-DDC5-4990-AD74-55B20C3AB1B1")]
    public class Query : IVNQuery
    {
        private int m_iID;
        private int m_iLayoutID;
        private int m_iSortID;
        private string m_sCaption = "";

        public int ID
        {
            get { return m_iID; }
            set { m_iID = value; }
        }

        public string Caption
        {
            get { return m_sCaption; }
            set { m_sCaption = value; }
        }
        public int DefaultLayoutID
        {
            get { return m_iLayoutID; }
            set { m_iLayoutID = value; }
        }
        public int DefaultSortID
        {
            get { return m_iSortID; }
            set { m_iSortID = value; }
        }	
    }

    [Guid("4C5D0B9E-6044-438C-AAA2-7EBFA6F28B92")]
    public class QueryCollection : IVNQueryCollection
    {
        /// <summary>
        /// Keyed by the int ID boxed as object; if creating the Dictionary fails, it stays null and
        /// the other methods then meet a logged error.
        /// </summary>
        protected Dictionary m_innerCollection;
        
        public QueryCollection()
        {
            try
            {
                m_innerCollection = new Dictionary();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public bool Load(CMqDataStore dsDef)
        {
            try
            {
                // Get the query definitions
                string sSQL = "SELECT * FROM [tblSystemCustomQueries]";
                cenDSConnectionReturnEnum rc = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                object oRecordsAffected;
                Recordset rs = dsDef.GetConnection(ref rc).Execute(sSQL, out oRecordsAffected, (int)cenRecordsetOptionEnum.cenAsyncFetchNonBlocking);

                while (!rs.EOF)
                {
                    // When two rows share an ID, only the first one read is kept.
                    int iID = MqCenUtils.IfNullL(rs.Fields["nID"]);

                    if (!this.Exists(iID))
                    {
                        object objQuery = new Query()
                        {
                            ID = iID,
                            Caption = MqCenUtils.IfNull(rs.Fields["tCaption"]),
                            DefaultSortID = MqCenUtils.IfNullL(rs.Fields["nDefaultSort"]),
                            DefaultLayoutID = MqCenUtils.IfNullL(rs.Fields["nDefaultLayout"])
                        };


                        // Dictionary.Add takes the key and item by reference, so both go in as
                        // object locals.
                        object key = iID;
                        m_innerCollection.Add(ref key, ref objQuery);
                    }

                    rs.MoveNext();
                }
                rs.Close();

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public bool Exists(int ID)
        {
            try
            {
                object oKey = ID;
                // Any exception, including one from a null dictionary, gives false, which Load
                // treats as not present.
                return m_innerCollection.Exists(ref oKey);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
        public Query Item(int ID)
        {
            try
            {
                object oKey = ID;

            

                // Existence is checked first, so a missing ID returns null without reaching the
                // array lookup.
                if (m_innerCollection.Exists(ref oKey))
                {

                    return (Query)MqCenUtils.GetObjectFromArray(m_innerCollection.Items(), m_innerCollection.Keys(), ID);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
    
        
    }
}
