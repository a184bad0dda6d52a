// Stand-in for the product's MqCensusWeb65 COM library: the record manager's ID decryption.
using System;
using System.Text;
using MqCenX20;

namespace MqCensusWeb65
{
    public class CMqIssueMgr
    {
        /// <summary>
        /// The record ID of an encrypted ID. This build keeps encrypted values as base64 of their
        /// UTF-8 text; anything that is not a positive ID gives 0.
        /// </summary>
        public int DecryptIssueID(string sEncryptedID, CMqProject oProject, IMqCenApp oCenApp)
        {
            int iID;
            try
            {
                string sID = Encoding.UTF8.GetString(Convert.FromBase64String((sEncryptedID ?? "").Trim()));
                if (int.TryParse(sID.Trim(), out iID) && iID > 0)
                {
                    return iID;
                }
            }
            catch (FormatException)
            {
            }
            return 0;
        }
    }
}
