/*
 * Handles password resets for COM and ASP callers. SendResetPassword finds a user by name and
 * e-mail, builds a reset token from a random hex prefix plus TokenManager's time-based token,
 * stores it on the user row and mails it through a template. ValidatePwdToken opens a private
 * session on the users project, decrypts the user ID, compares the given token with the stored one
 * and checks its time part with TokenManager. Sessions, projects and connections come from the
 * application object passed in, or from service settings for the private session.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using MqUtilsNET;
using Mqsysutils40;
using MqCenX20;
using VNDBUtils;
using System.IO;
using MqCenUtilsNET;
using MqCenUtils = MqCenUtilsNET.MqCenUtils;
using System.Data;
using System.Runtime.CompilerServices;
using MqRulesNET;
using ASPTypeLibrary;
using MqCenInt;
using MqCensusWeb65;

namespace CensusCore
{
    [ComVisible(true)]
    [ProgId("MqCenCore.User")]
    public class User
    {
        public static readonly string FLD_USER_NAME = "tUserName";
        public static readonly string FLD_ACCESSIBLE_TO = "Accessible_To";
        /// <summary>
        /// Project opened inside the private session; the encrypted user ID is decrypted against
        /// it.
        /// </summary>
        const string USERS_PROJECT = "Users&Contacts";

        /// <summary>
        /// Returns an empty string only when the token matches the stored one and its time part is
        /// still accepted. Otherwise it returns the expiry message, the generic message, or the
        /// exception text.
        /// </summary>
        [ComVisible(true)]
        public string ValidatePwdToken(Request oRequest, string sEncUserID, string sToken)
        {
            try
            {
                string sMsg = "";
                bool bTokenMatch = false;

                // An empty token skips all session work and falls through to the generic message.
                if (sToken != "")
                {
                    //We need a private session because this code may be executed while the default page is showing,
                    //so we should leave any active session and open a new one dedicated for this code.
                    IMqCenApp oPrivCenApp;
                    try
                    {
                        // A thrown error and a null return are handled the same way, both ending
                        // in the unable-to-open-session warning.
                        oPrivCenApp = OpenPrivateSession();
                    }
                    catch (Exception)
                    {
                        oPrivCenApp = null;
                    }
                    MqCensusWeb65.CMqIssueMgr oIssueMgr = new MqCensusWeb65.CMqIssueMgr();
                    if (oPrivCenApp != null)
                    {
                        try
                        {
                            oPrivCenApp.OpenProject(USERS_PROJECT);

                            // OpenProject has to run first because the decryption uses the current
                            // project; a result of zero or less counts as failure.
                            int iUserID = oIssueMgr.DecryptIssueID(sEncUserID, oPrivCenApp.CurrentProject, oPrivCenApp);
                            if (iUserID > 0)
                            {
                                VNDataStore dsUsers = new VNDataStore(MqCenUtilsNET.MqCenUtils.GetDataStore(oPrivCenApp.DataStores, MqDBTools404.cenDataStoreType.cenUsers));
                                MqEventLog.LogInformation("ValidatePwdToken - Compare");
                                // Two checks must both pass: the token must equal the one
                                // SetPwdResetToken stored, and its time part must be one of the
                                // tokens TokenManager accepts for this user now.
                                string sTokenFromDatabse = GetPwdResetTokenFromUser(iUserID, dsUsers);
                                if (sTokenFromDatabse == sToken)
                                {
                                    MqEventLog.LogInformation("ValidatePwdToken - Match!");

                                    // GetTimeTokenPart drops the random prefix added in
                                    // GetPwdResetToken, leaving the hash that
                                    // TokenManager.Generate produced.
                                    if (TokenManager.Validate(GetTimeTokenPart(sToken), iUserID, oPrivCenApp))
                                    {
                                        bTokenMatch = true;
                                    }
                                    else
                                    {
                                        sMsg = "You requested to reset your password too long ago. Please request a new password reset.";
                                        MqEventLog.LogWarning("Unable to validate the password token for user #" + iUserID + ". The token is expired.");
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogWarning("Unable to validate the password token for user #" + iUserID + ". The token is not a match.");
                                }

                            }
                            else
                            {
                                MqEventLog.LogWarning("Unable to validate the password token for " + sEncUserID + ". We were unable to decrypt the ID.");
                            }
                        }
                        finally
                        {
                            // Runs whatever happened above, closing the project and the dedicated
                            // session so neither stays open.
                            if (oPrivCenApp.CurrentProject != null)
                            {
                                oPrivCenApp.CurrentProject.CloseProject();
                            }
                            oPrivCenApp.CloseSession();
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("ValidatePwdToken - Unable to open session");
                    }

                }
                else
                {
                    MqEventLog.LogWarning("Unable to validate the password token for " + sEncUserID + ". The password token is empty.");
                }

                // sMsg is empty here unless the expiry case set it, so every other failure gets
                // the generic text.
                if (bTokenMatch == false)
                {
                    if (sMsg == "")
                    {
                        sMsg = "Unable to reset the password. Please contact your administrator.";
                    }
                }
                return sMsg;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return ex.Message;
            }
        }
        /// <summary>
        /// Returns true only when a user is found and a token is built, stored and e-mailed.
        /// sErrMsg is set only when no user matches; other failures return false and leave it
        /// untouched.
        /// </summary>
        [ComVisible(true)]
        public Boolean SendResetPassword(IMqCenApp oCenApp, string sUserName, string sEmailAddress, ref string sErrMsg, string sMailTemplateName = "Reset Password")
        {
            try
            {
                Boolean bRet = false;
                VNDataStore dsUsers = new VNDataStore(MqCenUtilsNET.MqCenUtils.GetDataStore(oCenApp.DataStores, MqDBTools404.cenDataStoreType.cenUsers));

                int iUserID = GetUserID(sUserName, sEmailAddress, dsUsers);
                if (iUserID > 0)
                {
                    string sToken = GetPwdResetToken(iUserID, oCenApp);
                    if (sToken != "")
                    {
                        if (SetPwdResetToken(iUserID, sToken, dsUsers))
                        {
                            bRet = SendPwdResetEmail(iUserID, sEmailAddress, oCenApp, sMailTemplateName);
                        }
                    }
                }
                else
                {
                    sErrMsg = "No match was found for the user " + sUserName + " with the e-mail address " + sEmailAddress + ".";
                }
                return bRet;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Matches the user name together with any of five e-mail columns. Null inputs become empty
        /// strings, and single quotes are doubled before being placed in the literals. It returns
        /// the first row's nID, or 0 when nothing matches or on error.
        /// </summary>
        private static int GetUserID(string sUserName, string sEmailAddress, VNDataStore dsUsers)
        {
            try
            {
                int iRet = 0;
                string sEmail = (sEmailAddress ?? "").Replace("'", "''");
                string sName = (sUserName ?? "").Replace("'", "''");
                string sSQL = "SELECT [nID] FROM [tblUser] WHERE ([tEmailName]='" + sEmail
                                                                + "' OR [E_mail_2]='" + sEmail
                                                                + "' OR [E_mail_3]='" + sEmail
                                                                + "' OR [E_mail_4]='" + sEmail
                                                                + "' OR [E_mail_5]='" + sEmail + "') AND [tUserName]='" + sName + "'";
                using (DataTable dt = dsUsers.ExecuteQuery(sSQL).Tables[0])
                {
                    if (dt.Rows.Count > 0)
                    {
                        // If several rows match, only the first is used.
                        iRet = MqCenUtilsNET.MqCenUtils.IfNullL(dt.Rows[0][0]);
                    }
                }

                return iRet;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// 16 random bytes become 32 hex characters once BitConverter's dashes are removed.
        /// Prefixed to the 32-character MD5 hex from TokenManager, they give a 64-character token.
        /// If TokenManager returns an empty string, the result stays empty and SendResetPassword
        /// stops there.
        /// </summary>
        private static string GetPwdResetToken(int iUserID, IMqCenApp oCenApp)
        {
            try
            {
                string sToken = TokenManager.Generate(iUserID, oCenApp);
                if (sToken != "")
                {
                    //Prefix the time based token with a random part, so that the stored token cannot be derived from the user's details.
                    byte[] abRandom = new byte[16];
                    using (System.Security.Cryptography.RandomNumberGenerator oRng = System.Security.Cryptography.RandomNumberGenerator.Create())
                    {
                        oRng.GetBytes(abRandom);
                    }
                    sToken = BitConverter.ToString(abRandom).Replace("-", "") + sToken;
                }

                return sToken;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

        private static string GetTimeTokenPart(string sToken)
        {
            // 32 is the length of the hex MD5 part, so a 64-character token yields its last 32
            // characters, and a token of 32 or fewer characters is returned whole.
            const int TIME_TOKEN_LENGTH = 32;
            return sToken.Length > TIME_TOKEN_LENGTH ? sToken.Substring(sToken.Length - TIME_TOKEN_LENGTH) : sToken;
        }

        /// <summary>
        /// Overwrites any earlier token for the user, so only the most recent reset request can
        /// match. True means only that the update ran without an exception.
        /// </summary>
        private static Boolean SetPwdResetToken(int iUserID, string sToken, VNDataStore dsUsers)
        {
            try
            {
                string sSQL = "UPDATE [tblUser] SET [Password_Reset_Token]='" + sToken + "' WHERE [nID]=" + iUserID;

                dsUsers.ExecuteQuery(sSQL);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no row or on error. A DBNull value is not null,
        /// and its ToString gives an empty string, which can never match because ValidatePwdToken
        /// rejects empty tokens first.
        /// </summary>
        private static string GetPwdResetTokenFromUser(int iUserID, VNDataStore dsUsers)
        {
            try
            {
                string sRet = "";
                string sSQL = "SELECT [Password_Reset_Token] FROM [tblUser] WHERE [nID]=" + iUserID;

                using (DataTable dt = dsUsers.ExecuteQuery(sSQL).Tables[0])
                {
                    if (dt.Rows.Count > 0)
                    {
                        if (dt.Rows[0][0] != null)
                        {
                            sRet = dt.Rows[0][0].ToString();
                        }
                    }
                }
                return sRet;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

        /// <summary>
        /// Loads the named template, resolves its macros for the user, reads the sender address
        /// setting from the licenses data store and sends the mail. The template's HTMLBody flag
        /// decides how the body is resolved and sent.
        /// </summary>
        private static Boolean SendPwdResetEmail(int iUserID, string sEmailAddress, IMqCenApp oCenApp, string sMailTemplateName)
        {
            try
            {
                MqMailIntegrationManager oMailIM = new MqMailIntegrationManager();
                oMailIM.Initialize(oCenApp, oCenApp.CurrentProject);

                MqMailTemplate oMailTemplate = (MqMailTemplate)oMailIM.GetMailTemplateByName(sMailTemplateName);

                MqMailHelper mailHelper = new MqMailHelper();
                ((IMqMacroHelper)mailHelper).Initialize(oCenApp, oCenApp.CurrentProject);

                //Get the server version of the subject and body
                string sMailSubject = oMailTemplate.Subject;
                string sMailBody = oMailTemplate.BodyText;

                //Get the from address from settings
                CMqSettingClass oSettingCls = new CMqSettingClass();
                MqDBTools404.cenDSConnectionReturnEnum oCenDSRetType = MqDBTools404.cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                MqCenX20.cenSetting oSetting = MqCenX20.cenSetting.cenSetting_MailAddress;
                ADODB.Connection oConn = MqCenUtilsNET.MqCenUtils.GetDataStore(oCenApp.DataStores, MqDBTools404.cenDataStoreType.cenLicenses).GetConnection(ref oCenDSRetType);
                //The setting is read through CMqSettingClass, which caches it, instead of oCenApp.CurrentProject.GetSetting, which does not.
                string sFrom = oSettingCls.GetSettingValue(ref oConn, ref oSetting);

                //Resolve the macros, using iUserID to get the values of the user.
                sMailSubject = ((IMqMacroHelper)mailHelper).ResolveMacros(iUserID, sMailSubject, false);
                // The subject is always resolved as plain text, while the body follows the
                // template's HTML flag.
                sMailBody = ((IMqMacroHelper)mailHelper).ResolveMacros(iUserID, sMailBody, oMailTemplate.HTMLBody);
                
                //Send the mail.
                //The order of the parameters below isn't the same as the order in the MailManager function, so they can't be blindly copy pasted to here.
                return oMailIM.SendEMail(iUserID, true, sFrom, sEmailAddress, oMailTemplate.CC, sMailSubject, sMailBody, oMailTemplate.Attachments, oMailTemplate.HTMLBody, true, false);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        #region "OpenPrivateSession"
        /// <summary>
        /// Reads credentials from the service settings file and opens a new session with
        /// Authenticate turned off. It returns null when OpenSession reports false, when that one
        /// COM error code below occurs, or after logging any other error.
        /// </summary>
        private IMqCenApp OpenPrivateSession()
        {
            try
            {
                string user = string.Empty;
                string password = string.Empty;
                string sessionFile = string.Empty;
                GetCensusSessionInfo(ref user, ref password, ref sessionFile);

                CMqCensusSession oCenSess = new CMqCensusSession();
                oCenSess.Authenticate = false;
                IMqCenApp instance = (IMqCenApp)oCenSess;

                object oSessionFile = sessionFile;
                string registryProfile = string.Empty;
                if (!instance.OpenSession(ref user, ref password, ref oSessionFile, ref registryProfile))
                    return null;

                return instance;
            }
            catch (Exception ex)
            {
                if (ex.GetType() == typeof(System.Runtime.InteropServices.COMException))
                {
                    // This COM error code returns null without being logged; all other errors are
                    // wrapped and logged.
                    if (((System.Runtime.InteropServices.COMException)ex).ErrorCode == -2147221023)
                        return null;
                }

                MqEventLog.LogError(MqException.Wrap(ex));
                return null;
            }
        }

        /// <summary>
        /// makes CenSession parameters
        /// </summary>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="sessionFile"></param>
        private void GetCensusSessionInfo(ref string user, ref string password, ref string sessionFile)
        {
            // Looks for the service settings XML under the common x86 program files folder,
            // falling back to common program files when that path is empty. It reads the first
            // z:row in the #RowsetSchema namespace. User and session file are hex-decoded, and the
            // password is decrypted only when not empty. Any failure is logged and rethrown
            // wrapped, and OpenPrivateSession catches it.
            try
            {
                //xml info is stored here
                string program_path = "";
                string sProgFilesX64Dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
                if (sProgFilesX64Dir == "")
                    sProgFilesX64Dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                sProgFilesX64Dir += @"\MetaQuest\Service";
                program_path = Path.Combine(sProgFilesX64Dir, @"CenService.xml");

                if (!File.Exists(program_path))
                {
                    //Cannot find the Service info xml file.
                    throw new Exception(string.Format("The file {0} could not be found. The session cannot be opened", program_path));
                }
                //load the XML file
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(program_path);

                //create namespace manager
                System.Xml.XmlNamespaceManager manager = new System.Xml.XmlNamespaceManager(
                                                                doc.NameTable);
                manager.AddNamespace("z", "#RowsetSchema");
                //grab the user information
                System.Xml.XmlNode sessionNode = doc.SelectSingleNode("// z:row", manager);

                //if no information then ERROR
                if (sessionNode == null)
                {
                    throw new Exception(string.Format("Missing data or bad format in file {0}. The session cannot be opened", program_path));
                }

                // A missing attribute makes the indexer return null, so InnerText throws and the
                // wrapped rethrow below takes over.
                user = sessionNode.Attributes["tUser"].InnerText;
                password = sessionNode.Attributes["tPsw"].InnerText;
                sessionFile = sessionNode.Attributes["tSessionInfo"].InnerText;

                user = MqHexDecode.Decode(user);
                sessionFile = MqHexDecode.Decode(sessionFile);
                if (password.Length > 0)
                {
                    password = MqCenUtils.Decrypt(password);
                }
            }
            catch (Exception ex)
            {
                throw MqEventLog.LogError(MqException.Wrap(ex));
            }
        }
        #endregion
    }
}
