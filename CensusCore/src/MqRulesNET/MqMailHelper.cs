using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using VNDBUtils;
using MqDBTools404;

namespace MqRulesNET
{
    /// <summary>
    /// Resolves the macros of a mail text for a user. A macro is %ColumnName%, naming a column of the user's
    /// tblUser row, and is replaced with that column's value (HTML-encoded for an HTML text). %EncryptedID% is
    /// replaced with the user's ID encrypted as this build keeps encrypted values (base64 of its text).
    /// Unknown macros are left as they are.
    /// </summary>
    public class MqMailHelper : IMqMacroHelper
    {
        private const string MACRO_ENCRYPTED_ID = "EncryptedID";
        private static readonly Regex s_oMacro = new Regex(@"%([A-Za-z_][A-Za-z0-9_]*)%");

        private MqCenX20.IMqCenApp m_oCenApp;
        private MqCenX20.CMqProject m_oProject;

        void IMqMacroHelper.Initialize(MqCenX20.IMqCenApp oCenApp, MqCenX20.CMqProject oProject)
        {
            m_oCenApp = oCenApp;
            m_oProject = oProject;
        }

        string IMqMacroHelper.ResolveMacros(int iUserID, string sText, bool bIsHtml)
        {
            if (string.IsNullOrEmpty(sText) || !s_oMacro.IsMatch(sText))
            {
                return sText;
            }

            Dictionary<string, object> dctUser = GetUserValues(iUserID);
            if (dctUser.Count == 0)
            {
                MqUtilsNET.MqEventLog.LogWarning("ResolveMacros: there is no user #" + iUserID + "; only %" + MACRO_ENCRYPTED_ID + "% is resolved.");
            }
            return s_oMacro.Replace(sText, oMatch =>
            {
                string sName = oMatch.Groups[1].Value;
                string sValue;
                if (string.Equals(sName, MACRO_ENCRYPTED_ID, StringComparison.OrdinalIgnoreCase))
                {
                    sValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(iUserID.ToString()));
                }
                else if (dctUser.ContainsKey(sName))
                {
                    sValue = MqCenUtilsNET.MqCenUtils.IfNull(dctUser[sName]);
                }
                else
                {
                    return oMatch.Value;
                }
                return bIsHtml ? WebUtility.HtmlEncode(sValue) : sValue;
            });
        }

        /// <summary>The columns of the user's tblUser row by name (any case); empty when there is no such user.</summary>
        private Dictionary<string, object> GetUserValues(int iUserID)
        {
            var dctValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            CMqDataStore oStore = MqCenUtilsNET.MqCenUtils.GetDataStore(m_oCenApp.DataStores, cenDataStoreType.cenUsers);
            if (oStore == null)
            {
                throw new InvalidOperationException("The session has no users data store.");
            }

            DataTable oRows = new VNDataStore(oStore).ExecuteQuery("SELECT * FROM [tblUser] WHERE [nID] = ?", iUserID).Tables[0];
            if (oRows.Rows.Count > 0)
            {
                foreach (DataColumn oCol in oRows.Columns)
                {
                    dctValues[oCol.ColumnName] = oRows.Rows[0][oCol];
                }
            }
            return dctValues;
        }
    }
}
