/*
 * Reads the attachment rows of one parent record and one category from the main attachments
 * field's table. It also fills the caller's field list with every project field of that same
 * table.
 */
using System.Data;
using MqCenUtilsNET;
using MqDBTools404;
using MqSQL10;
using VNDBUtils;

namespace CensusCore
{
    public partial class DtsAttachments
    {
        /// <summary>The parent record's attachment rows of this field's category, and the fields of the attachments table.</summary>
        private DataTable GetListDataTable(ref CMqSQLFieldCol oSQLFld)
        {
            // A new collection replaces whatever the caller passed in through the ref parameter.
            oSQLFld = new CMqSQLFieldCol();
            foreach (CMqField oFld in m_oVNProject.MqProject.Fields)
            {
                if (oFld.TableName == m_oMainAttachmentsFld.TableName)
                {
                    oSQLFld.Add(new CMqSQLField { FieldID = oFld.FieldID, DtsField = oFld });
                }
            }
            string sSQL = "SELECT * FROM [" + m_oMainAttachmentsFld.TableName + "] WHERE [nID] = ? AND [nCategory] = ?";
            return m_oVNProject.ExecuteQuery(sSQL, m_oMainAttachmentsFld.TableDSType, m_iParentID, GetAttachmentCategory()).Tables[0];
        }
    }
}
