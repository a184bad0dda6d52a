/*
 * Opens, caches and closes a Census application session through the COM CMqCensusSession object,
 * and gives access to its projects, the user's realm and connection cleanup. Each way in ends in
 * CenSessionApp.OpenSession with the stored user name, password, session info file path and
 * registry profile. The ways differ in how the caller is checked and which logon type is set:
 * token (2), signature or already logged-on user (4), or password (default). The signature and
 * HttpSessionState paths keep the opened session in the ASP.NET session under MqSession unless
 * stateless, and DoesSessionExist, UseActiveSession and CloseAllConnections read it from there.
 */
using System;
using System.Web;
using System.Web.SessionState;
using MqUtilsNET;
using MqDBTools404;
using VNDBUtils;
using MqCenInt;
using MqCenX20;
using CensusCore.Interfaces;
using System.Data.OleDb;
using MqCenUtilsNET;
using MqCenUtils = MqCenUtilsNET.MqCenUtils;
using Entities;
using Entities.Common;
using ADODB;
using ASPTypeLibrary;

namespace CensusCore
{
    public partial class CensusSessionCore
    {
        private ProjectManager _oCurrentProject;
        private string _sUserName;
        private string _sPassword;
        private string _sSessionInfoFile;
        /// <summary>
        /// Passed by reference to every COM OpenSession call, so that call may write to it.
        /// </summary>
        private string _sRegistryProfile = "";
        /// <summary>
        /// Set by the HttpSessionState overload or the Stateless property. When true, opened
        /// sessions are not cached and DoesSessionExist always reports false.
        /// </summary>
        private bool _bStateless;
        /// <summary>
        /// Passed by reference to the COM OpenProject, which is why OpenProject sets it back to
        /// true before each call.
        /// </summary>
        private bool _bServerFiles = true;

        #region constructor
        public CensusSessionCore()
        {

        }

        /// <summary>
        /// Opens with logon type 4 for a user who is already logged on, with no password. Any
        /// failure becomes InvalidOperationException.
        /// </summary>
        public CensusSessionCore(string userName)
        {
            if (!GetSessionAlreadyLoggedOn(userName))
            {
                throw new InvalidOperationException("The session could not be created for " + userName);
            }
        }

        /// <summary>
        /// Uses the password path against HttpContext.Current.Session, so it needs a live ASP.NET
        /// request. A false result is turned into an exception.
        /// </summary>
        public CensusSessionCore(string user, string password)
        {
            try
            {
                OperationResult<IMqCenApp> oResult = OpenSession(user, password, false);
                if (!oResult.Result)
                {
                    throw new InvalidOperationException("The session could not be created" + oResult.ErrorCodes.ToString());
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Wraps an already opened session object without opening or caching anything.
        /// </summary>
        public CensusSessionCore(IMqCenApp oCenApp)
        {
            ActualSession = oCenApp;
        }
        #endregion

        #region public properties
        public ProjectManager CurrentProject
        {
            get { return _oCurrentProject; }
            set { _oCurrentProject = value; }
        }

        public object ActualSession { get; set; }

        /// <summary>
        /// Casts ActualSession on each read, so ActualSession must hold an IMqCenApp.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public IMqCenApp CenSessionApp
        {
            get
            {
                return (IMqCenApp)ActualSession;
            }
        }

        public bool Stateless
        {
            get { return _bStateless; }
            set { _bStateless = value; }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Classic ASP entry point where only a token can open a session. A user name without a
        /// token, or an invalid token, returns false. A valid token opens with logon type 2, an
        /// empty password and the session file found under the ASP application's physical path. The
        /// result is not cached, and exceptions are logged and become false.
        /// </summary>
        public bool OpenSession(Request oRequest)
        {
            try
            {
                int iLogonType = 0;
                string sUser = "";
                string sToken = "";

                bool bOpened = false;

                Authenticator.GetAuthenticationParams(oRequest, ref sUser, ref sToken);

                MqEventLog.LogInformation("OpenSession with " + sUser + ", " + (sToken == "" ? "" : "***"), MqEventLog.EventLogLevel.DebugHigh);
                if (sToken != "")
                {
                    if (TokenMgr.Validate(sToken, oRequest))
                    {
                        iLogonType = 2;
                        string sCenSessionFileLoc = GetASPCenSessionFileLocation(oRequest);
                        MqEventLog.LogInformation("sCenSessionFileLoc=" + sCenSessionFileLoc, MqEventLog.EventLogLevel.DebugHigh);
                        bOpened = OpenSession(sUser, "", sCenSessionFileLoc, iLogonType);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Open Session - token not valid", MqEventLog.EventLogLevel.DebugHigh);
                    }
                }

                return bOpened;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// The signature is verified before anything else, and a failed check throws. Logon type 4
        /// then opens without a password. An empty or whitespace file location falls back to the
        /// ASP.NET application's session file. The cache step reads _bStateless as it was set
        /// earlier, through the Stateless property or a previous call.
        /// </summary>
        public void OpenSession(string UserName, string Signature, HttpRequest Request, string CenSessionFileLocation)
        {
            if (!SignatureManager.VerifySignature(Signature, Request, true, true, UserName))
            {
                throw new System.Exception("Signature invalid");
            }
            _sUserName = UserName;
            _sPassword = "";
            if (string.IsNullOrWhiteSpace(CenSessionFileLocation))
            {
                _sSessionInfoFile = GetASPNetCenSessionFileLocation();
            }
            else
            {
                _sSessionInfoFile = CenSessionFileLocation;
            }
            CMqCensusSession objSession = new CMqCensusSessionClass();
            // use logon type 4
            objSession.LogonType = 4;

            ActualSession = objSession;
            object oSessionFile = _sSessionInfoFile;
            MqEventLog.LogInformation("MqCensusSessionCore.OpenSession Username - " + UserName, MqEventLog.EventLogLevel.DebugHigh);
            MqEventLog.LogInformation("MqCensusSessionCore.OpenSession SessionInfoFile - " + _sSessionInfoFile, MqEventLog.EventLogLevel.DebugHigh);
            MqEventLog.LogInformation("MqCensusSessionCore.OpenSession RegistryProfile - " + _sRegistryProfile, MqEventLog.EventLogLevel.DebugHigh);
            //- Open the session
            if (!CenSessionApp.OpenSession(ref _sUserName, ref _sPassword, ref oSessionFile, ref _sRegistryProfile))
            {
                throw new UnauthorizedAccessException("The session could not be opened for " + UserName);
            }
            if (!_bStateless)
            {
                // put it in session cache
                System.Web.HttpContext.Current.Session.Add("MqSession", ActualSession);
            }
        }

        /// <summary>
        /// Sets _bStateless from the argument before opening, so it also changes what
        /// DoesSessionExist reports later. The private opener returns false instead of throwing,
        /// and that false becomes UnauthorizedAccessException. Every exception is logged and
        /// rethrown.
        /// </summary>
        public void OpenSession(string UserName, string Password, string CenSessionFileLocation, HttpSessionState oASPNetSession, bool Stateless = false)
        {
            try
            {
                _bStateless = Stateless;
                if (!OpenSession(UserName, Password, CenSessionFileLocation, 0))
                {
                    throw new UnauthorizedAccessException("The session could not be opened for " + UserName);
                }
                if (!_bStateless)
                {
                    // put it in session cache
                    oASPNetSession.Add("MqSession", ActualSession);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Turns every failure, including decryption errors and a missing HttpContext, into a
        /// result with Result false and a CensusSessionFailure code instead of throwing. On success
        /// the session is also cached, because Stateless defaults to false in the call below.
        /// </summary>
        public OperationResult<IMqCenApp> OpenSession(string userName, string password, bool pwdIsEncrypted)
        {
            OperationResult<IMqCenApp> oResult = new OperationResult<IMqCenApp>();

            try
            {
                string sCenSessionFileLocation = GetASPNetCenSessionFileLocation();
                if (pwdIsEncrypted)
                {
                    password = MqCenUtils.Decrypt(password);
                }

                OpenSession(userName, password, sCenSessionFileLocation, HttpContext.Current.Session);
                oResult.Data = (IMqCenApp)ActualSession;
                oResult.Result = true;
            }

            catch (Exception e)
            {
                MqEventLog.LogError(MqException.Wrap(e));
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.CensusSessionFailure, "An error occurred while trying to open the session");
            }

            return oResult;
        }

        public void CloseSession()
        {
            //- Close the Session
            CenSessionApp.CloseSession();
        }

        /// <summary>
        /// Reports only on the cache: a session opened statelessly, or through the ASP token path,
        /// is not found here.
        /// </summary>
        public bool DoesSessionExist()
        {
            if (_bStateless)
            {
                return false;
            }
            else if (System.Web.HttpContext.Current.Session["MqSession"] == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// If nothing is cached, ActualSession becomes null.
        /// </summary>
        public void UseActiveSession()
        {
            ActualSession = (IMqCenApp)HttpContext.Current.Session["MqSession"];
        }

        /// <summary>
        /// The returned manager is also kept as CurrentProject, which CloseProject relies on.
        /// </summary>
        public ProjectManager OpenProject(string ProjectName)
        {
            object oProjectName = ProjectName;
            _bServerFiles = true;
            CMqProject oMqProject = CenSessionApp.OpenProject(ref oProjectName, ref _bServerFiles);
            _oCurrentProject = new ProjectManager(oMqProject, this);
            return _oCurrentProject;
        }

        public void CloseProject()
        {
            // Needs an earlier OpenProject or CurrentProject assignment; otherwise
            // _oCurrentProject is null and this throws.
            _oCurrentProject.Close();
        }

        public string GetUserName()
        {
            return CenSessionApp.User;
        }

        private string m_sRealm = "";
        /// <summary>
        /// Looks up the accessible-to value for the logged-on user in the users data store and
        /// caches it in m_sRealm. The login is single-quoted for SQL before it goes into the query.
        /// An empty stored value looks the same as not loaded, so such a user is queried again on
        /// every call.
        /// </summary>
        public string GetRealm()
        {
            if (m_sRealm == "")
            {
                string sLogin = CenSessionApp.User;
                VNDataStore oUsers = GetUsersDataStore();
                string strSQL = "SELECT [" + User.FLD_ACCESSIBLE_TO + "] FROM [" + oUsers.MainDataTable + "] WHERE [" + User.FLD_USER_NAME + "] =" + MqUtils.SingleQuoteStringForSQL(sLogin);
                m_sRealm = oUsers.ExecuteScalar(strSQL).ToString();
            }
            return m_sRealm;
        }

        public string GetASPCenSessionFileLocation(Request oRequest)
        {
            // Uses the physical root of the ASP application as it is, without dropping a segment
            // as the ASP.NET variant does.
            string _sPath = WebUtils.GetServerVariable("APPL_PHYSICAL_PATH", oRequest);
            return GetCenSessionPath(_sPath);
        }

        public string GetASPNetCenSessionFileLocation()
        {
            string _sPath = System.Web.HttpContext.Current.Server.MapPath(".");
            MqEventLog.LogInformation("GetCenSessionFileLocation - Current location " + _sPath, MqEventLog.EventLogLevel.DebugHigh);
            // Drops the last path segment, so the session file is looked for in the parent folder:
            // C:\web\app\pages becomes C:\web\app.
            _sPath = _sPath.Substring(0, _sPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
            MqEventLog.LogInformation("GetCenSessionFileLocation - Current VD " + _sPath, MqEventLog.EventLogLevel.DebugHigh);

            return GetCenSessionPath(_sPath);
        }

        /// <summary>
        /// Finds the project of the given template whose nBaseProjectID is -1, using the licences
        /// database. When no row matches, ExecuteScalar gives null and Convert.ToString turns it
        /// into an empty string. The connection is closed and disposed in finally even if the query
        /// throws.
        /// </summary>
        public string GetBaseProjectName(int TemplateID)
        {
            MqEventLog.LogInformation("Get base project name for templateID " + TemplateID, MqEventLog.EventLogLevel.DebugHigh);
            string LDBString = GetCensusLicensesConnectionString();
            String strSQL = string.Format("SELECT tName FROM tblProjects WHERE nTemplateID = {0} AND nBaseProjectID = {1}", TemplateID, -1);


            OleDbConnection oConn = new OleDbConnection(LDBString);
            object result = null;
            try
            {
                MqEventLog.LogInformation("DB connection open", MqEventLog.EventLogLevel.DebugHigh);
                oConn.Open();
                OleDbCommand oCmd = new OleDbCommand(strSQL, oConn);

                result = oCmd.ExecuteScalar();
            }
            finally
            {
                MqEventLog.LogInformation("DB connection closed", MqEventLog.EventLogLevel.DebugHigh);
                oConn.Close();
                oConn.Dispose();
            }

            return Convert.ToString(result);
        }

        /// <summary>
        /// this function gets all connections and closes it
        /// </summary>
        public void CloseAllConnections()
        {
            // Does nothing but log unless a session is cached. It first reloads the cached session
            // into ActualSession. It then closes the active ADO connections of its data stores,
            // then the DAO ones, and finally clears every SqlClient connection pool.
            if (DoesSessionExist())
            {
                MqEventLog.LogInformation("MqCensusSessionCore.CloseAllConnections called", MqEventLog.EventLogLevel.DebugHigh);
                UseActiveSession();
                CMqDataStoreCollection oDSColl = CenSessionApp.DataStores;
                cenDataStoreAttribute eAttrib = cenDataStoreAttribute.cenActiveADOConn;
                oDSColl.CloseAllConnections(ref eAttrib);

                CMqDataStoreCollection oDSColl2 = CenSessionApp.DataStores;
                eAttrib = cenDataStoreAttribute.cenActiveDAOConn;
                oDSColl2.CloseAllConnections(ref eAttrib);
                System.Data.SqlClient.SqlConnection.ClearAllPools();
            }
            else
            {
                MqEventLog.LogInformation("MqCensusSessionCore.CloseAllConnections called, no session or already closed", MqEventLog.EventLogLevel.DebugHigh);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Shared opener for the password and token paths, and it never caches. ActualSession is
        /// replaced by a new COM session before opening, so after a failure it holds that unopened
        /// object. Logon type 0 leaves the object's default; only positive values are set. Returns
        /// the COM result, or false after logging any exception.
        /// </summary>
        private bool OpenSession(string UserName, string Password, string CenSessionFileLocation, int iLogonType = 0)
        {
            try
            {
                _sUserName = UserName;
                _sPassword = Password;
                _sSessionInfoFile = CenSessionFileLocation;
                CMqCensusSession objSession = new CMqCensusSessionClass();
                ActualSession = objSession;
                object oSessionFile = _sSessionInfoFile;
                MqEventLog.LogInformation("MqCensusSessionCore.OpenSession Username - " + UserName, MqEventLog.EventLogLevel.DebugHigh);
                MqEventLog.LogInformation("MqCensusSessionCore.OpenSession SessionInfoFile - " + _sSessionInfoFile, MqEventLog.EventLogLevel.DebugHigh);
                MqEventLog.LogInformation("MqCensusSessionCore.OpenSession CenSessionFileLocation - " + CenSessionFileLocation, MqEventLog.EventLogLevel.DebugHigh);
                if (iLogonType > 0)
                {
                    objSession.LogonType = iLogonType;
                }
                //- Open the session
                return CenSessionApp.OpenSession(ref _sUserName, ref _sPassword, ref oSessionFile, ref _sRegistryProfile);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Works like the signature path but checks nothing about the caller. It uses logon type 4
        /// and an empty password, passed in local copies so _sPassword stays as it was.
        /// </summary>
        private bool GetSessionAlreadyLoggedOn(string UserName)
        {
            try
            {
                _sUserName = UserName;
                _sSessionInfoFile = GetASPNetCenSessionFileLocation();
                CMqCensusSession objSession = new CMqCensusSessionClass();
                // use logon type 4
                objSession.LogonType = 4;

                ActualSession = objSession;
                object oSessionFile = _sSessionInfoFile;
                MqEventLog.LogInformation("MqCensusSessionCore.OpenSession SessionInfoFile - " + _sSessionInfoFile, MqEventLog.EventLogLevel.DebugHigh);
                string sUser = UserName;
                string sPassword = "";
                return CenSessionApp.OpenSession(ref sUser, ref sPassword, ref oSessionFile, ref _sRegistryProfile);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Joins the folder with the default session info file name and lets the COM session info
        /// object work out the final path. Any error is logged and gives an empty string, which the
        /// callers pass on.
        /// </summary>
        private string GetCenSessionPath(string sVDPath)
        {
            try
            {
                MqEventLog.LogInformation("GetCenSessionPath for " + sVDPath, MqEventLog.EventLogLevel.DebugHigh);
                CMqSessionInfo oSessInfo = new CMqSessionInfoClass();
                string _sPath = System.IO.Path.Combine(sVDPath, oSessInfo.DEFAULT_SESSION_INFO_FILE_NAME);
                MqEventLog.LogInformation("GetCenSessionFileLocation - CenInfoSession.xml location " + _sPath, MqEventLog.EventLogLevel.DebugHigh);
                return oSessInfo.GetCenSessionXMLPath(ref _sPath);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return "";
            }
        }

        /// <summary>
        /// Gets the ordinal index of the occurence of a substring within a given string.
        /// If the substring is not found, then it returns -1 (like IndexOf function).
        /// If the occurence is 1, then the first occurence is consider.
        /// If the occurence is 2, then the second time of the subtring found is considered.
        /// If the occurence is 3, then the third occurence of the substring within the string is returned.
        /// [Parameters] (s)=string,(match)=string to match,(occurence)=occurence you want to get the index of
        /// [Return Type] Integer
        /// </summary>
        private int IndexOfOccurence(string s, string match, int occurence)
        {
            // Each pass searches from just after the previous match. For s a,b,c, match a comma
            // and occurence 2, the first pass finds 1, and the second searches from 2 and returns
            // 3. An occurence below 1 skips the loop and gives -1.
            int i = 1;
            int index = 0;
            while (i <= occurence && (index = s.IndexOf(match, index + 1)) != -1)
            {
                if (i == occurence)
                {
                    return index;
                }
                i++;
            }
            return -1;
        }
        #endregion
    }
}
