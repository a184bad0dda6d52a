using System;
using System.IO;
using System.Net;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The HTTP client of the product's web app (ServiceCensusCore), which is mounted at connect/ under the census's
    /// public URL. A call the web app does not answer is logged and the caller goes on.
    /// </summary>
    public partial class VIZORWebAPIClient
    {
        /// <summary>How long a call may take: the web app answers a sync when the sync is done.</summary>
        private const int TIMEOUT_MS = 30 * 60 * 1000;
        private readonly MqCensusSessionCore m_oSession;

        public VIZORWebAPIClient(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>Asks the web app to run the Microsoft Graph sync of the due MS-Graph import rules (MSAuth/Sync).</summary>
        public void syncMS()
        {
            Get("MSAuth/Sync");
        }

        /// <summary>GETs the web app's action; its answer, or null (logged) when it did not answer.</summary>
        private string Get(string sAction)
        {
            string sUrl = m_oSession.PublicURL();
            if (!sUrl.Contains("connect"))
            {
                sUrl = sUrl.TrimEnd('/') + "/connect/";
            }
            sUrl = sUrl.TrimEnd('/') + "/" + sAction;
            try
            {
                var oRequest = (HttpWebRequest)WebRequest.Create(sUrl);
                oRequest.Timeout = TIMEOUT_MS;
                using (var oResponse = (HttpWebResponse)oRequest.GetResponse())
                using (var oReader = new StreamReader(oResponse.GetResponseStream()))
                {
                    string sAnswer = oReader.ReadToEnd();
                    MqEventLog.LogInformation("VIZORWebAPIClient: " + sUrl + " answered " + (int)oResponse.StatusCode + " " + sAnswer);
                    return sAnswer;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("VIZORWebAPIClient: the web app did not answer " + sUrl + ": " + ex.Message, MqEventLog.EventLogLevel.Warning);
                return null;
            }
        }
    }
}
