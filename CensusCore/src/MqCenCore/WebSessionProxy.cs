using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ASPTypeLibrary;
using CensusCore;
using MqDBTools404;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The census session of the product user who signed in, for one web request. It is opened from the product's own
    /// logon cookies (UserAccessName and UserAccessToken, or the same query-string variables) as 001's Authenticator
    /// reads them: the token must be valid for the caller's address, and the census is the one the CenInfoSession.xml
    /// in the web app's folder (or a folder above it) names.
    /// </summary>
    public static class WebSessionProxy
    {
        private const string ITEM_KEY = "MqCenCore.WebSessionProxy";

        /// <summary>The request's session (opened on the first call of the request), or null when it carries no valid logon.</summary>
        public static MqCensusSessionCore Get(HttpRequestBase oRequest)
        {
            IDictionary oItems = oRequest.RequestContext.HttpContext.Items;
            var oSession = oItems[ITEM_KEY] as MqCensusSessionCore;
            if (oSession == null)
            {
                oSession = new MqCensusSessionCore();
                if (!oSession.OpenSession(new AspRequestOverHttp(oRequest)))
                {
                    MqEventLog.LogWarning("WebSessionProxy.Get: the request carries no valid product logon");
                    return null;
                }
                oItems[ITEM_KEY] = oSession;
            }
            return oSession;
        }

        /// <summary>Closes the request's session, if one was opened.</summary>
        public static void OnEndRequest(HttpRequestBase oRequest)
        {
            IDictionary oItems = oRequest.RequestContext.HttpContext.Items;
            var oSession = oItems[ITEM_KEY] as MqCensusSessionCore;
            if (oSession != null)
            {
                oItems.Remove(ITEM_KEY);
                oSession.CloseSession();
            }
        }
    }

    public partial class MqCensusSessionCore
    {
        /// <summary>Opens the project with this name as the current project.</summary>
        public new VNProject OpenProject(string sProjectName)
        {
            object oName = sProjectName;
            bool bServerFiles = true;
            var oProject = new VNProject(CenSessionApp.OpenProject(ref oName, ref bServerFiles), this);
            CurrentProject = oProject;
            return oProject;
        }
    }

    public partial class VNProjectCollection
    {
        /// <summary>The project with this ID, or null.</summary>
        public VNProject Get(int iProjectID)
        {
            return m_lstRows.Any(r => Convert.ToInt32(r["nID"]) == iProjectID) ? m_oSession.OpenVNProject(iProjectID) : null;
        }

        /// <summary>The project with this name, or null.</summary>
        public VNProject Get(string sName)
        {
            object oID = m_oSession.LicensesDataStore.ExecuteScalar("SELECT [nID] FROM [tblProjects] WHERE [tName] = ?", sName);
            return oID == null ? null : m_oSession.OpenVNProject(Convert.ToInt32(oID));
        }
    }

    /// <summary>Who another service (Azure AD, Google) signed in.</summary>
    public partial class ExternalLogonInfo
    {
        public string UserName { get; set; }
    }

    /// <summary>Signs into the product a user whom another service signed in.</summary>
    public class ExternalLogon
    {
        private readonly HttpRequestBase m_oRequest;

        public ExternalLogon(HttpRequestBase oRequest)
        {
            m_oRequest = oRequest;
        }

        /// <summary>The product's default page, whose logon takes the query SignIn gives: the folder above the web app.</summary>
        public static string GetDefaultLogonURL(HttpRequestBase oRequest)
        {
            return new Uri(oRequest.Url, VirtualPathUtility.AppendTrailingSlash(oRequest.ApplicationPath) + "../").AbsoluteUri;
        }

        /// <summary>
        /// Finds the census user (of the service logon's census) whose user name or e-mail is the signed-in user's name;
        /// sLogonUrl is then the query that logs that user on, with a token for the caller's address
        /// ("?UserAccessName=…&amp;UserAccessToken=…"). False when the census has no such user.
        /// </summary>
        public bool SignIn(ExternalLogonInfo oInfo, out string sLogonUrl)
        {
            sLogonUrl = "";
            if (string.IsNullOrEmpty(oInfo.UserName))
            {
                return false;
            }
            var oLogon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            var oSession = new MqCensusSessionCore();
            if (!oSession.OpenTrustedSession(oLogon.User, oLogon.CenSessionFile, "<trusted-session-key>"))
            {
                return false;
            }
            try
            {
                object oUser = oSession.GetUsersDataStore().ExecuteScalar("SELECT [tUserName] FROM [tblUser] WHERE [tUserName] = ? COLLATE NOCASE OR [tEmailName] = ? COLLATE NOCASE ORDER BY [nID] LIMIT 1",
                    oInfo.UserName, oInfo.UserName);
                if (oUser == null)
                {
                    MqEventLog.LogWarning("ExternalLogon.SignIn: no census user is " + oInfo.UserName);
                    return false;
                }
                sLogonUrl = "?UserAccessName=" + Uri.EscapeDataString(oUser.ToString()) + "&UserAccessToken=" + new TokenMgr().Generate(new AspRequestOverHttp(m_oRequest));
                return true;
            }
            finally
            {
                oSession.CloseSession();
            }
        }
    }

    /// <summary>Process-wide values by name. The web app loads the census's settings into them (named as ConfigurationItemManager.Setting) when it starts.</summary>
    public static class GlobalVariables
    {
        private static readonly Hashtable s_oVariables = Hashtable.Synchronized(new Hashtable(StringComparer.OrdinalIgnoreCase));

        /// <summary>The values; a name that is not set gives null.</summary>
        public static Hashtable Variables
        {
            get { return s_oVariables; }
        }

        /// <summary>The value as text, "" when it is not set.</summary>
        public static string Get(string sName)
        {
            return MqCenUtils.IfNull(s_oVariables[sName]);
        }

        public static void Set(string sName, object oValue)
        {
            s_oVariables[sName] = oValue;
        }

        /// <summary>Sets each setting's value (as text, "" when the census doesn't set it) under the setting's name.</summary>
        public static void Load(MqCensusSessionCore oSession)
        {
            foreach (ConfigurationItemManager.Setting eSetting in Enum.GetValues(typeof(ConfigurationItemManager.Setting)))
            {
                s_oVariables[eSetting.ToString()] = oSession.Settings.GetSettingValue(eSetting);
            }
        }
    }

    /// <summary>A web view of the census web store (tblWebViews) and its attributes (tblWebViewAttributes).</summary>
    public class WebView
    {
        public WebView(VNProject oProject, int iViewID)
        {
            ID = iViewID;
            Attributes = new WebViewAttributeCollection(oProject, iViewID);
        }

        public int ID { get; private set; }
        public WebViewAttributeCollection Attributes { get; private set; }
    }

    public class WebViewAttributeCollection
    {
        /// <summary>FieldSQL: the SQL of a record's data (%1 stands for its ID); FieldSQLResult: the text that shows it ([column] stands for a value).</summary>
        public enum Attribute
        {
            FieldSQL,
            FieldSQLResult
        }

        private readonly VNProject m_oProject;
        private readonly int m_iViewID;

        internal WebViewAttributeCollection(VNProject oProject, int iViewID)
        {
            m_oProject = oProject;
            m_iViewID = iViewID;
        }

        /// <summary>The attribute's value, or "" when the project has no such view or the view no such attribute.</summary>
        public string GetValue(Attribute eAttribute)
        {
            var oStore = new VNDataStore(m_oProject.DataStores.Item(cenDataStoreType.cenCensusWeb));
            return MqCenUtilsNET.MqCenUtils.IfNull(oStore.ExecuteScalar("SELECT a.[tValue] FROM [tblWebViewAttributes] a JOIN [tblWebViews] v ON v.[nViewID] = a.[nViewID] "
                + "WHERE a.[nViewID] = ? AND v.[nProjectID] = ? AND a.[tAttribute] = ?", m_iViewID, m_oProject.ID, eAttribute.ToString()));
        }
    }

    /// <summary>A web view's record SQL, kept once read.</summary>
    public class WebFieldSQL
    {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    /// <summary>What the web app keeps for the life of its process.</summary>
    public static class GlobalState
    {
        private static readonly List<WebFieldSQL> s_lstWebFieldSQLs = new List<WebFieldSQL>();

        public static List<WebFieldSQL> WebFieldSQLs
        {
            get { return s_lstWebFieldSQLs; }
        }
    }

    /// <summary>The classic ASP request that 001's logon code reads (query string, cookies, server variables), over an ASP.NET request.</summary>
    internal class AspRequestOverHttp : Request
    {
        public AspRequestOverHttp(HttpRequestBase oRequest)
        {
            QueryString = new Values(n => oRequest.QueryString[n], false);
            Cookies = new Values(n => oRequest.Cookies[n] == null ? null : oRequest.Cookies[n].Value, true);
            ServerVariables = new Values(n => n == "APPL_PHYSICAL_PATH" ? oRequest.PhysicalApplicationPath : n == "REMOTE_ADDR" ? oRequest.UserHostAddress : oRequest.ServerVariables[n], false);
        }

        public IRequestDictionary QueryString { get; private set; }
        public IRequestDictionary Cookies { get; private set; }
        public IRequestDictionary ServerVariables { get; private set; }

        /// <summary>A collection by name: an ASP string list (indexed from 1; empty for a missing name) or a cookie ("" when missing).</summary>
        private class Values : IRequestDictionary
        {
            private readonly Func<string, string> m_fnValue;
            private readonly bool m_bCookie;

            public Values(Func<string, string> fnValue, bool bCookie)
            {
                m_fnValue = fnValue;
                m_bCookie = bCookie;
            }

            public object this[object Var]
            {
                get
                {
                    string sValue = m_fnValue(Convert.ToString(Var));
                    return m_bCookie ? new Value(sValue ?? "") : new Value(sValue);
                }
            }
        }

        private class Value : IStringList, IReadCookie
        {
            private readonly string m_sValue;

            public Value(string sValue)
            {
                m_sValue = sValue;
            }

            public object this[object i]
            {
                get
                {
                    if (m_sValue == null)
                    {
                        throw new IndexOutOfRangeException("The request has no such value.");
                    }
                    return m_sValue;
                }
            }

            public int Count
            {
                get { return m_sValue == null ? 0 : 1; }
            }

            public IEnumerator GetEnumerator()
            {
                return (m_sValue == null ? new string[0] : new[] { m_sValue }).GetEnumerator();
            }
        }
    }
}
