/*
 * Reads server, query-string and cookie values from a classic ASP Request through the COM
 * interfaces, and rebuilds the current URL. GetCurrentURL takes the protocol, host, port, path and
 * query string from GetServerVariable and passes them to a CMqURI for formatting. Every method
 * catches its exceptions, logs them and returns an empty string. Callers therefore get "" rather
 * than an exception when a value is missing or a call fails.
 */
using System;

namespace CensusCore
{
    class WebUtils
    {
        public static string GetCurrentURL( ASPTypeLibrary.Request oRequest)
        {
            string sProtocol;
            int nPort;
            string result;

            try
            {
                sProtocol = "";
                Mqsysutils40.CMqURI oURI = new Mqsysutils40.CMqURI();

                //protocol
                if (GetServerVariable(Common.Constants.SVR_VAR_HTTPS, oRequest) == Common.Constants.SVR_VAR_HTTPS_ON)
                {
                    sProtocol = Common.Constants.PROTOCOL_HTTPS;
                }
                else
                {
                    sProtocol = Common.Constants.PROTOCOL_HTTP;
                }
                oURI.set_Protocol(ref sProtocol);


                //host
                result = GetServerVariable(Common.Constants.SVR_VAR_SERVER_NAME, oRequest);
                oURI.set_Host(ref result);

                //port
                if (!Int32.TryParse(GetServerVariable(Common.Constants.SVR_VAR_SERVER_PORT, oRequest), out nPort))
                {
                    nPort = 80;
                }
                oURI.set_Port(ref nPort);

                //path
                result = GetServerVariable(Common.Constants.SVR_VAR_SCRIPT_NAME, oRequest);
                oURI.set_Path(ref result);

                //query string
                result = GetServerVariable(Common.Constants.SVR_VAR_QUERY_STRING, oRequest);
                oURI.set_QueryString(ref result);

                // Any exception from CMqURI or from the steps above ends in the catch below, so
                // the method returns "" rather than a partial URL.
                result = oURI.GetURI();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                result = "";
            }

            return result;
        }

        public static string GetServerVariable(string sVariable, ASPTypeLibrary.Request oRequest)
        {
            try
            {
                // Reads the first value at index 1; a missing variable or a failed cast ends in
                // the catch below.
                return ((ASPTypeLibrary.IStringList)oRequest.ServerVariables[sVariable])[1].ToString();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return "";
            }
        }

        public static string GetQueryStringVariable(string sVariable, ASPTypeLibrary.Request oRequest)
        {
            try
            {
                string result = "";

                ASPTypeLibrary.IStringList oStr = (ASPTypeLibrary.IStringList)oRequest.QueryString[sVariable];
                // A null or empty list yields "" without logging, unlike GetServerVariable, which
                // relies on the exception path.
                if (oStr != null ? oStr.Count > 0 : false)
                {
                    result = oStr[1].ToString();
                }

                return result;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return "";
            }
        }

        public static string GetCookieVariable(string sVariable, ASPTypeLibrary.Request oRequest)
        {
            try
            {
                ASPTypeLibrary.IReadCookie oCookie = (ASPTypeLibrary.IReadCookie)oRequest.Cookies[sVariable];
                // Passing Missing.Value as the index asks for the cookie's whole value rather than
                // one of its keys.
                return oCookie[System.Reflection.Missing.Value].ToString();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return "";
            }
        }
    }
}
