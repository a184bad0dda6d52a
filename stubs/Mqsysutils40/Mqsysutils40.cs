// Stand-in for the product's Mqsysutils40 COM library: the URI builder, the ADO helpers and the string cipher's interface.
using System;

namespace Mqsysutils40
{
    /// <summary>Builds protocol://host[:port]/path[?query]; the port is left out when it is the protocol's default.</summary>
    public class CMqURI
    {
        private string m_sProtocol = "http";
        private string m_sHost = "";
        private int m_iPort;
        private string m_sPath = "";
        private string m_sQueryString = "";

        public void set_Protocol(ref string Protocol)
        {
            m_sProtocol = (Protocol ?? "").TrimEnd(':', '/');
        }

        public void set_Host(ref string Host)
        {
            m_sHost = Host ?? "";
        }

        public void set_Port(ref int Port)
        {
            m_iPort = Port;
        }

        public void set_Path(ref string Path)
        {
            m_sPath = (Path ?? "").TrimStart('/');
        }

        public void set_QueryString(ref string QueryString)
        {
            m_sQueryString = (QueryString ?? "").TrimStart('?');
        }

        public string GetURI()
        {
            string sURI = m_sProtocol + "://" + m_sHost;
            if (m_iPort > 0 && m_iPort != DefaultPort(m_sProtocol))
            {
                sURI += ":" + m_iPort;
            }
            sURI += "/" + m_sPath;
            if (m_sQueryString != "")
            {
                sURI += "?" + m_sQueryString;
            }
            return sURI;
        }

        private static int DefaultPort(string sProtocol)
        {
            switch (sProtocol.ToLowerInvariant())
            {
                case "http":
                    return 80;
                case "https":
                    return 443;
                default:
                    return 0;
            }
        }
    }

    public class CMQADOUtilities
    {
        /// <summary>The largest value of the field in the table; 0 when the table has no rows.</summary>
        public int GetMaxID(ref ADODB.Connection oConn, string sTable, string sIDField)
        {
            object oAffected;
            ADODB.Recordset oRs = oConn.Execute("SELECT MAX([" + sIDField + "]) FROM [" + sTable + "]", out oAffected, -1);
            object oMax = oRs.EOF ? null : oRs.Fields[0].Value;
            oRs.Close();
            return oMax == null || oMax is DBNull ? 0 : Convert.ToInt32(oMax);
        }
    }

    /// <summary>The product's string cipher, created by CLSID (COM activation, which Mono does not have).</summary>
    public interface CMqStringManipulation
    {
        string MqEncrypt(ref string s);
    }
}
