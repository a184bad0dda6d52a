// Stand-in for the census engine's MqCenInt COM library: the security context and the security manager coclass.

namespace MqCenInt
{
    /// <summary>What the engine knows of the logged-on user; the session object implements it.</summary>
    public interface IMqSecurityContext
    {
        int UserID { get; }
    }

    /// <summary>
    /// Gives the WHERE clause that keeps the objects of a table type that the session's user may see: an object
    /// with no row in tblObjectSecurity is open to all, else only to the users its rows name.
    /// </summary>
    public class CMqSecurityMgr : IMqSecurityMgr
    {
        private int m_iUserID;

        public void Initialize(object oCenApp, object oObject, object oVariant)
        {
            m_iUserID = ((IMqSecurityContext)oCenApp).UserID;
        }

        public string GetAvailableObjectsWhere(string strFeatureIDs, cenTableTypeID lngObjectTableTypeID, bool blnUseDSDerivedTableName, ref string strObjectTableAlias, ref string strObjectTableName, string strObjectTableJoinField, ref string strSecurityTableName)
        {
            if (string.IsNullOrEmpty(strObjectTableAlias))
            {
                strObjectTableAlias = "O";
            }
            strSecurityTableName = "tblObjectSecurity";
            string sRows = "SELECT 1 FROM [tblObjectSecurity] AS S WHERE S.nTableTypeID = " + (int)lngObjectTableTypeID + " AND S.nObjectID = " + strObjectTableAlias + ".[" + (string.IsNullOrEmpty(strObjectTableJoinField) ? "nID" : strObjectTableJoinField) + "]";
            return "(NOT EXISTS (" + sRows + ") OR EXISTS (" + sRows + " AND S.nUserID = " + m_iUserID + "))";
        }
    }
}
