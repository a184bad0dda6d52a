/*
 * Handles Microsoft identity work for the census web service: it signs an authenticated user into
 * the product, reports whether Azure sign-in is enabled, and triggers an Azure device and user
 * sync. It also stores tokens on a configuration item record. For mail, Mail sends the browser to
 * the Microsoft authorize endpoint with a random state kept in session. Mail_step2 checks that
 * state, exchanges the returned code at the token endpoint through ExchangeCodeForToken, and saves
 * the tokens through SaveToken. SetupAuthentication instead gets an app-only Graph token from the
 * item's client secret via GetUDIToken. Each record-touching action opens its own trusted session
 * from the service logon info file.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Owin.Security;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.IdentityModel.Claims;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller unless it carries AllowAnonymous, so GetIdentity,
    /// LogOut and GetUser stay behind sign-in while the sync, mail and setup endpoints do not.
    /// </summary>
    [Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";

        public const string USER_NAME_PARAMETER = "UserName";
        /// <summary>
        /// The tenant id fills {0}. Mail appends "/authorize" with its query and Mail_step2 appends
        /// "token", so both calls reach the same tenant's v2.0 endpoints.
        /// </summary>
        private const string MICROSOFT_LOGIN = "https://login.microsoftonline.com/{0}/oauth2/v2.0/";

        /// <summary>
        /// Posts a form-encoded body to the token endpoint and loads the JSON reply into the
        /// caller-owned jsonToken, so the caller can read access_token, refresh_token and
        /// expires_in from it afterwards. It returns true only when the reply has an access_token
        /// member. A non-success HTTP status makes GetResponse throw, and that lands in the catch
        /// and gives false.
        /// </summary>
        private static bool  ExchangeCodeForToken(string  uri, string  body, Chilkat.JsonObject  jsonToken)
        {
            var res = false;
            try

            {

                MqEventLog.LogInformation("mail_step3: start :", MqEventLog.EventLogLevel.Trace);
                var WebReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                WebReq.Method = "POST";
                WebReq.Accept = "application/json";
                WebReq.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is a character count here. The body is built from URL-encoded
                // values and is therefore ASCII, and the StreamWriter writes UTF-8, so the
                // character count equals the byte count.
                WebReq.ContentLength = body.Length;

                using (var stream = WebReq.GetRequestStream())
                {
                    var sw = new System.IO.StreamWriter(stream);
                    sw.Write(body);
                    // Closing the writer flushes the buffered body into the request stream before
                    // GetResponse sends the request.
                    sw.Close();
                }
                var response = (System.Net.HttpWebResponse)(WebReq.GetResponse());
                MqEventLog.LogInformation($"Mail_step3:request response code:{response.StatusCode}", MqEventLog.EventLogLevel.Trace);
                using (System.IO.Stream responseStream = response.GetResponseStream())
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(responseStream);
                    {
                        string responseFromServer = reader.ReadToEnd();
                        reader.Close();
                        // A partial or empty reply can still load here; the access_token check
                        // below decides success, so a JSON error reply gives false.
                        jsonToken.Load(responseFromServer);
                    }
                }
                res = jsonToken.HasMember("access_token");
                MqEventLog.LogInformation("mail_step3:jsonToken received:" + res, MqEventLog.EventLogLevel.Trace);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Trace);
                res = false;
            }
            return res;
        }

        [AllowAnonymous]
        [HttpGet]
        public async Task<StandardResponse> Sync()
        {
            var res = new StandardResponse { Result = true, Redirect = "/", Message = "Sync Done" };
            try
            {
                MqEventLog.LogInformation("Synchronizing devices or users for Azure.",
                    MqEventLog.EventLogLevel.LogAlways);
                var session = new MqCensusSessionCore();
                var fileinfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // The session is opened with the service account named in the logon info file
                // rather than the caller's identity, which is why this anonymous endpoint can
                // still read and write records.
                if (session.OpenTrustedSession(fileinfo.User,
                        fileinfo.CenSessionFile, "<trusted-session-key>"))
                {
                    var azureImporter = new AzureImporter(session);
                    if (azureImporter.SyncAll())
                    {
                        res.Result = false;
                        res.Message = "error on SyncAll";
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Trace);
                res.Result = false;
                res.Message = ex.Message;
            }

            return res;
        }

        [AllowAnonymous]
        [HttpGet]
        public async Task<ActionResult> SyncAll()

        {
            // Wraps Sync's StandardResponse as JSON; AllowGet is needed because MVC refuses JSON
            // results on GET requests by default.
            var res = await Sync();

            return Json(res, JsonRequestBehavior.AllowGet);
        }

        public RedirectResult GetIdentity()
        {
            var res = "";
            MqEventLog.LogInformation("MSAuthController.GetIdentity, starting",
                MqEventLog.EventLogLevel.LogAlways);
            try
            {
                MqEventLog.LogInformation("Context", MqEventLog.EventLogLevel.LogAlways);
                var owinContext = HttpContext.GetOwinContext();
                MqEventLog.LogInformation("ExternalLogon", MqEventLog.EventLogLevel.LogAlways);
                res = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);
                var claimsIdentity = User.Identity as ClaimsIdentity;
                // The "name" claim goes to the view as a display name. The username used for
                // sign-in comes from the separate Name claim type on the next statement.
                ViewBag.Name = claimsIdentity?.FindFirst("name")?.Value;

                MqEventLog.LogInformation("After the Claims", MqEventLog.EventLogLevel.LogAlways);
                // Only UserName is filled in, so SignIn identifies the user solely by that claim
                // value, which can be null when the identity is missing or lacks the claim.
                var loginInfo = new ExternalLogonInfo
                {
                    UserName = claimsIdentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value,
                };
                MqEventLog.LogInformation("logininfo:" + loginInfo.UserName, MqEventLog.EventLogLevel.LogAlways);
                ViewBag.Username = loginInfo.UserName;
                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.LogAlways);
                // Captures the name identifier claim (the subject) for the view. It is not passed
                // to SignIn.
                ViewBag.Subject = claimsIdentity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                var loginConnection = new ExternalLogon(this.Request);
                if (loginConnection.SignIn(loginInfo, out var logonUrl))
                {
                    res += logonUrl;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Trace);
            }


            return Redirect(res);
        }

        /// <summary>
        /// Reports whether Azure authentication is switched on in the global settings. Only a
        /// stored value of exactly 1 gives true; any other number, or an exception while reading
        /// it, gives false.
        /// </summary>
        [AllowAnonymous]
        public bool IsEnabled()
        {
            var res = false;
            try
            {
                int iRes =
                    MqCenUtils.IfNullL(GlobalVariables.Variables[
                        ConfigurationItemManager.Setting.AzureEnabled.ToString()]);
                MqEventLog.LogInformation($"MSAuthController.IsEnabled Getting Azure Auth enabled:{iRes}",
                    MqEventLog.EventLogLevel.LogAlways);
                res = iRes == 1;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Trace);
            }


            return res;
        }

        [AllowAnonymous]
        public bool IsAuthenticated()
        {
            return Request.IsAuthenticated;
        }

        /// <summary>
        /// Signs the OWIN context out of every authentication type registered with the middleware,
        /// not just one, so no cookie or external scheme keeps the user signed in.
        /// </summary>
        public void LogOut()
        {
            var owinCtx = Request.GetOwinContext();
            var cookies = owinCtx.Request.Cookies;
            owinCtx.Authentication.SignOut(HttpContext.GetOwinContext().Authentication
                .GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());
        }

        [AllowAnonymous]
        [HttpGet]
        public ActionResult Mail(int id)
        {
            MqEventLog.LogInformation("Starting mail",
                MqEventLog.EventLogLevel.Trace);
            var contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };

            ActionResult result = Redirect(contentResult.Redirect);

            try
            {
                var MqSession = new MqCensusSessionCore();
                var fileinfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // The check for an existing web session is taken before OnEndRequest is called for
                // this request. Without a logged-on web session, the browser gets the NotEnabled
                // page even if everything else is configured.
                var bLoggedOn = MqCenCore.WebSessionProxy.Get(Request) != null;
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
                if (bLoggedOn && MqSession.OpenTrustedSession(fileinfo.User,
                        fileinfo.CenSessionFile, "<trusted-session-key>"))
                {
                    var sUrl = MqSession.PublicURL();
                    if (!sUrl.Contains("connect"))
                    {
                        if (!sUrl.EndsWith("/"))
                        {
                            sUrl += "/";
                        }

                        sUrl += "connect/";
                    }
                    var project = MqSession.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    var configItem = project.Records.GetRecord(id);
                    MqEventLog.LogInformation($"I got the ConfigurationItem:{configItem.ID}",
                        MqEventLog.EventLogLevel.LogAlways);
                    var values =
                        configItem.GetFieldValues(new[]
                        {
                            ConfigurationItem.DtsFields.MailClientID,
                            ConfigurationItem.DtsFields.TenantID,
                        });
                    var returnUrl = $"{ sUrl}MSAuth/mail_step2/";
                    var clientId = values.GetValueS(ConfigurationItem.DtsFields.MailClientID);
                    var tennantId = values.GetValueS(ConfigurationItem.DtsFields.TenantID);
                    MqEventLog.LogInformation($"Tennant:{tennantId}\n ClientId:{clientId}",
                        MqEventLog.EventLogLevel.LogAlways);
                    if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(tennantId))
                    {
                        var httpRequest = new Chilkat.HttpRequest();
                        httpRequest.AddParam("client_id", clientId);
                        httpRequest.AddParam("redirect_uri", returnUrl);
                        httpRequest.AddParam("response_type", "code");
                        // offline_access asks the authorization server for a refresh token
                        // alongside the access token; the two outlook scopes cover IMAP access as
                        // the user and SMTP sending.
                        httpRequest.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All  https://outlook.office.com/SMTP.Send");
                        // The state carries the record id before the dot and a 32-hex-digit GUID
                        // after it, such as "42.<32 hex digits>". Storing it in session lets
                        // Mail_step2 reject a callback whose state does not match and recover id
                        // 42 from the part before the dot.
                        var state =
                            $"{id}.{Guid.NewGuid():N}";
                        Session["MailState"] = state;
                        httpRequest.AddParam("state", state);
                        var sAuthUrl = $"{string.Format(MICROSOFT_LOGIN, values.GetValueS(ConfigurationItem.DtsFields.TenantID)) }/authorize?{httpRequest.GetUrlEncodedParams()}";
                        MqEventLog.LogInformation($"using auth_url:{sAuthUrl}",
                            MqEventLog.EventLogLevel.LogAlways);
                        result = Redirect(sAuthUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
            }

            return result;
        }


        [AllowAnonymous]
        [HttpGet]
        public ActionResult Mail_step2()
        {
            MqEventLog.LogInformation("Starting mail2",
                MqEventLog.EventLogLevel.LogAlways);
            var contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };

            ActionResult result = Redirect(contentResult.Redirect);

            try
            {
                var idMs = 0;
                var sState = "";
                if (!string.IsNullOrEmpty(Request["state"]) && Request["state"] == (string)Session["MailState"])
                {
                    sState = Request["state"];
                    // A non-numeric or missing id prefix leaves idMs at 0. The same holds for a
                    // mismatched state, so the idMs > 0 test below skips all record and token
                    // work.
                    int.TryParse(sState.Split('.')[0], out idMs);
                    MqEventLog.LogInformation($"State:{sState} id:{idMs}",
                        MqEventLog.EventLogLevel.LogAlways);

                }
                if (idMs > 0)
                {
                    var MqSession = new MqCensusSessionCore();
                    var fileinfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (MqSession.OpenTrustedSession(fileinfo.User,
                            fileinfo.CenSessionFile, "<trusted-session-key>"))
                    {
                        var sUrl = MqSession.PublicURL();
                        if (!sUrl.Contains("connect"))
                        {
                            if (!sUrl.EndsWith("/"))
                            {
                                sUrl += "/";
                            }

                            sUrl += "connect/";
                        }
                        var project = MqSession.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                        var configItem = project.Records.GetRecord(idMs);
                        MqEventLog.LogInformation($"I got the ConfigurationItem:{configItem.ID} and the code:{Request["code"]}", MqEventLog.EventLogLevel.LogAlways);
                        var values =
                            configItem.GetFieldValues(new[]
                            {
                                ConfigurationItem.DtsFields.MailClientID,
                                ConfigurationItem.DtsFields.MailSecret,
                                 ConfigurationItem.DtsFields.TenantID,
                            });
                        var mToken = new Chilkat.JsonObject();

                        if (!string.IsNullOrEmpty(Request.Params["code"]))
                        {
                            var codeReceived = Request["code"];
                            var returnUrl = $"{ sUrl}MSAuth/mail_step2/";
                            // The secret and code are URL-encoded individually so characters such
                            // as + or & in them cannot break the form fields. The redirect_uri
                            // must equal the one Mail sent for the server to accept the code.
                            var formUrlEncoded =
                                "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline";
                            var formUrlEncodedBody =
                                string.Format(formUrlEncoded,
                                    System.Net.WebUtility.UrlEncode(values.GetValueS(ConfigurationItem.DtsFields.MailClientID)),
                                    System.Net.WebUtility.UrlEncode(values.GetValueS(ConfigurationItem.DtsFields.MailSecret)),
                                    System.Net.WebUtility.UrlEncode(codeReceived),
                                    System.Net.WebUtility.UrlEncode(returnUrl)
                                    );
                            var goUrl = $"{string.Format(MICROSOFT_LOGIN, values.GetValueS(ConfigurationItem.DtsFields.TenantID))}token";
                            MqEventLog.LogInformation($"mail_step2: Now sending to step3 uri:{goUrl}",
                                MqEventLog.EventLogLevel.Trace);
                            // SaveToken runs only when the exchange produced an access_token.
                            // Otherwise result keeps the NotEnabled redirect.
                            if (ExchangeCodeForToken(goUrl, formUrlEncodedBody, mToken))
                            {
                                MqEventLog.LogInformation($"Step3 ok, now starting to save, sendingid:{idMs}",
                                    MqEventLog.EventLogLevel.Trace);
                                result = SaveToken(idMs, mToken, project, contentResult);
                            }

                            // After the code branch, whether or not the exchange succeeded, a
                            // token refresh is requested for the configuration item through the
                            // Oauth2 helper.
                            var oauth = new MqCenCore.Oauth2();
                            oauth.RefreshToken(configItem, true);
                            MqEventLog.LogInformation("mail_step2 new token requested",
                                MqEventLog.EventLogLevel.Trace);

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
            }


            return result;
        }

        /// <summary>
        /// Returns the name on the OWIN authentication user's identity for the current request.
        /// </summary>
        public string GetUser()
        {
            return Request.GetOwinContext().Authentication.User.Identity.Name;

        }


        [AllowAnonymous]
        [HttpGet]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            MqEventLog.LogInformation("Starting SetupAuth", MqEventLog.EventLogLevel.Trace);
            var contentResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/AzureAD/NotEnabled.htm",
                Message = "See event log for more information."
            };

            ActionResult result = Redirect(contentResult.Redirect);
            try
            {
                var MqSession = new MqCensusSessionCore();
                var fileinfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (MqSession.OpenTrustedSession(fileinfo.User,
                        fileinfo.CenSessionFile, "<trusted-session-key>"))
                {
                    var project = MqSession.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    var configItem = project.Records.GetRecord(id);
                    var values =
                        configItem.GetFieldValues(new[]
                        {
                            ConfigurationItem.DtsFields.MailClientID,
                            ConfigurationItem.DtsFields.ClientID,
                        });
                    var clientId = values.GetValueS(ConfigurationItem.DtsFields.ClientID);
                    MqEventLog.LogInformation(
                        $"I got the ConfigurationItem:{configItem.ID} and the ClientID:{clientId}",
                        MqEventLog.EventLogLevel.LogAlways);

                    if (!string.IsNullOrEmpty(clientId)
                        &&           //Here we have a clientID, call a function to get the token
                        GetUDIToken(configItem, out var mtoken))

                    {
                        result = SaveToken(id, mtoken, project, contentResult,
                            ConfigurationItem.DtsFields.Configuration);
                    }
                }

                MqEventLog.LogInformation("SetupAuth Finished", MqEventLog.EventLogLevel.Trace);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Trace);
            }

            return result;
        }

        /// <summary>
        /// Saves the received token into the access token field.
        /// </summary>
        private ActionResult SaveToken(int id, AccessToken mToken, VNProject project, StandardResponse contentResult)
        {
            return SaveToken(id, mToken, project, contentResult, ConfigurationItem.DtsFields.AccessToken);
        }
        /// <summary>
        /// Writes the token endpoint's JSON reply onto record id: access_token into the AccessToken
        /// field, a computed expiry, and refresh_token. On success it redirects to the Success
        /// page; on a failed update it redirects to contentResult.Redirect, or returns it as JSON
        /// when that is blank. An exception is only logged, and the method then returns null.
        /// </summary>
        private ActionResult SaveToken(int id, Chilkat.JsonObject token, VNProject project, StandardResponse contentResult)
        {
            var whereToSave = ConfigurationItem.DtsFields.AccessToken;
            ActionResult result = null;
            try
            {
                var oItem = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + whereToSave.Name, MqEventLog.EventLogLevel.Trace);
                // expires_in holds seconds. For example, "3599" sets the expiry to the local time
                // now plus 3599 seconds. A missing or non-numeric value parses to 0 and leaves the
                // expiry at now.
                double.TryParse(token.StringOf("expires_in"), out var seconds);
                DateTime expDate = DateTime.Now;
                if (seconds > 0)
                {
                    expDate = expDate.AddSeconds(seconds);
                }

                var ret = new MqCenCore.FieldValueCollection(project);
                ret.Add(whereToSave, token.StringOf("access_token"));
                ret.Add(ConfigurationItem.DtsFields.ExpirationDate, expDate);
                // A missing refresh_token member is stored as whatever StringOf returns for an
                // absent member; the update is not skipped.
                ret.Add(ConfigurationItem.DtsFields.RefreshToken, token.StringOf("refresh_token"));

                if (oItem.DtsRecord.Update(ret))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    result = Redirect(contentResult.Redirect);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                        result = Redirect(contentResult.Redirect);
                    else
                        result = Json(contentResult, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// Stores an Azure.Core AccessToken in the field chosen by the caller, together with its
        /// expiry, and redirects the same way as the JSON overload. No refresh token is written,
        /// because an AccessToken carries only the token string and its expiry time.
        /// </summary>
        private ActionResult SaveToken(int id, AccessToken token, VNProject project,
            StandardResponse contentResult, VNDBUtils.DeclaredDtsField WhereTosave)
        {
            ActionResult result = null;
            try
            {
                var oItem = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + WhereTosave.Name, MqEventLog.EventLogLevel.Trace);

                var ret = new MqCenCore.FieldValueCollection(project);
                ret.Add(WhereTosave, token.Token);
                // ExpiresOn is a DateTimeOffset; taking its DateTime keeps the clock value and
                // drops the offset.
                ret.Add(ConfigurationItem.DtsFields.ExpirationDate, token.ExpiresOn.DateTime);

                if (oItem.DtsRecord.Update(ret))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    result = Redirect(contentResult.Redirect);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                        result = Redirect(contentResult.Redirect);
                    else
                        result = Json(contentResult, JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// Runs the client-credentials flow against the Azure public cloud authority, using the
        /// record's tenant id, client id and secret key. It returns true with the token when
        /// GetToken completes. On any exception it returns false, and token keeps the default
        /// AccessToken set before the try.
        /// </summary>
        private bool GetUDIToken(DtsRecord configItemOaut, out AccessToken token)
        {
            var res = false;
            token = new AccessToken();
            try
            {
                var options = new TokenCredentialOptions
                {
                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                };
                MqEventLog.LogInformation("Starting the Users,Devices Intune get token",
                    MqEventLog.EventLogLevel.Trace);
                // The ".default" scope asks for whatever Graph application permissions are already
                // granted to the app registration; individual permissions cannot be listed in the
                // client-credentials flow.
                var scopes = new[] { "https://graph.microsoft.com/.default" };
                MqEventLog.LogInformation(
                    "We are  using  scopes for :" + scopes[0] +
                    "\ntennant:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID) +
                    "\nClient:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID),
                    MqEventLog.EventLogLevel.LogAlways);
                // create the client secret credential
                var clientSecretCredential = new ClientSecretCredential(configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),
                    configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID),
                    configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey.ID), options);

                var requestContext = new TokenRequestContext(scopes);
                // GetToken is the synchronous call, so the request thread blocks until the
                // identity endpoint answers or throws.
                token = clientSecretCredential.GetToken(requestContext);
                res = true;


            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetUDIToken:" + ex, MqEventLog.EventLogLevel.Trace);
            }

            return res;
        }
        private bool GetMailToken(DtsRecord configItemOaut, out AccessToken token)
        {
            var res = false;
            token = new AccessToken();
            try
            {
                var options = new DeviceCodeCredentialOptions
                {
                    ClientId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID),
                    TenantId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID)
                };
                MqEventLog.LogInformation("TokenCredentials ok",
                    MqEventLog.EventLogLevel.LogAlways);
                var scopes = new[] { "https://outlook.office.com/IMAP.AccessAsUser.All",
                      "https://outlook.office.com/SMTP.Send" };

                MqEventLog.LogInformation(
                    "We want scopes for mail:" + scopes.Length +
                    " from:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.Scope.ID),
                   MqEventLog.EventLogLevel.LogAlways);
                // create the client secret credential
                var clientSecretCredential = new ClientSecretCredential(configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID),
                    configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID.ID),
                    configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret.ID));
                MqEventLog.LogInformation("Starting Azure Interaction", MqEventLog.EventLogLevel.LogAlways);
                var requestContext = new TokenRequestContext(scopes);
                MqEventLog.LogInformation("requestContext ok", MqEventLog.EventLogLevel.LogAlways);
                token = clientSecretCredential.GetToken(requestContext);
                MqEventLog.LogInformation("getTokenasync ok", MqEventLog.EventLogLevel.LogAlways);

                if (!string.IsNullOrEmpty(token.Token))
                {
                    res = true;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }

            return res;
        }
    }
}
