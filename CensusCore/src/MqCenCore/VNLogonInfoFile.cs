using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The service logon-info file: an ADO XML rowset whose row holds the service's user (tUser) and census
    /// session-info file (tSessionInfo), both hex-encoded.
    /// </summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string sPath)
        {
            XElement oRow = XDocument.Load(sPath).Descendants(XName.Get("row", "#RowsetSchema")).FirstOrDefault();
            if (oRow == null)
            {
                throw new InvalidDataException("The logon information file " + sPath + " holds no row.");
            }
            User = MqHexDecode.Decode((string)oRow.Attribute("tUser"));
            CenSessionFile = MqHexDecode.Decode((string)oRow.Attribute("tSessionInfo"));
        }

        public string User { get; private set; }
        public string CenSessionFile { get; private set; }

        /// <summary>The file the appSettings key ServiceLogonInfoFile names; a relative path is taken from the program's folder.</summary>
        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServiceLogonInfoFile"] ?? "CenService.xml");
        }
    }
}
