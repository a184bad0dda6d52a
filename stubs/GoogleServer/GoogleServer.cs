// Stands in for the Google Admin SDK Directory API (admin/directory/v1: users, groups and members, org units,
// Chrome OS devices with update, move, action and issueCommand, customers, domains) that the
// Google.Apis.Admin.Directory stand-in calls for RecordImporter and ServiceCensusCore, and the Drive API v3 (files
// list and resumable upload) that the Google.Apis.Drive.v3 stand-in calls.
// It also stands in for Google's OAuth2 token endpoint (POST /token) for a refresh-token grant.
// Usage: mono GoogleServer.exe PORT DATAFILE; every answer comes from DATAFILE (see sample.json), and writes
// change the data in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GoogleServer
{
    /// <summary>
    /// Answers one request at a time, with Google's error shape {"error":{"code","message","errors"}}.
    /// Lists leave their key out when empty, and page by "pageToken" (the offset) and "maxResults" (default 100).
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, string> UserFields = new Dictionary<string, string>
        {
            { "email", "primaryEmail" }, { "orgUnitPath", "orgUnitPath" }, { "isArchived", "archived" },
            { "isSuspended", "suspended" }, { "givenName", "name.givenName" }, { "familyName", "name.familyName" }
        };
        private static readonly Dictionary<string, string> DeviceFields = new Dictionary<string, string>
        {
            { "id", "serialNumber" }, { "status", "status" }, { "user", "annotatedUser" }, { "asset_id", "annotatedAssetId" },
            { "location", "annotatedLocation" }, { "note", "notes" }, { "sync", "lastSync" }, { "register", "lastEnrollmentTime" }
        };
        private static readonly Dictionary<string, string> GroupFields = new Dictionary<string, string> { { "name", "name" }, { "email", "email" } };
        private static readonly Regex Term = new Regex(@"(?<field>\w+)(?<op>[=:])(?:'(?<value>[^']*)'|(?<value>\S*))");
        private static readonly string[] DeprovisionReasons = { "same_model_replacement", "different_model_replacement", "retiring_device", "upgrade_transfer" };

        private const string FolderType = "application/vnd.google-apps.folder";

        private static JObject _data;
        private static long _lastCommandId;
        /// <summary>Drive uploads in progress (upload_id = the new file's ID): the metadata, and the content of each file.</summary>
        private static readonly Dictionary<string, JObject> _oUploads = new Dictionary<string, JObject>();
        private static readonly Dictionary<string, MemoryStream> _oContents = new Dictionary<string, MemoryStream>();

        private static int Main(string[] args)
        {
            _data = StandInHttpServer.Load(args, "GoogleServer.exe");
            if (_data == null)
            {
                return 2;
            }
            StandInHttpServer.Serve(args[0], oContext => { JToken oBody; int nStatus = Answer(oContext.Request, oContext.Response, out oBody); return Tuple.Create(nStatus, oBody == null ? "" : oBody.ToString()); }, sMessage => { JToken oBody; Error(500, "backendError", sMessage, out oBody); return oBody.ToString(); });
            return 0;
        }

        /// <summary>
        /// The OAuth2 token endpoint for a refresh: the form's client_id, client_secret and refresh_token must be those of
        /// the data's "oauth"; the answer is a new access token, which the data calls take from then on.
        /// </summary>
        private static int RefreshToken(HttpListenerRequest oRequest, out JToken oBody)
        {
            Dictionary<string, string> oForm = StandInHttpServer.ParseQuery("?" + new StreamReader(oRequest.InputStream, Encoding.UTF8).ReadToEnd());
            JObject oOAuth = (JObject)_data["oauth"] ?? new JObject();
            string sValue;
            // Only the refresh-token grant is answered here. An authorization-code exchange, which
            // Google's endpoint also accepts, gets invalid_grant, and so does a wrong client_id or
            // client_secret, for which Google answers invalid_client instead.
            if (!oForm.TryGetValue("grant_type", out sValue) || sValue != "refresh_token"
                || new[] { "client_id", "client_secret", "refresh_token" }.Any(k => !oForm.TryGetValue(k, out sValue) || sValue != (string)oOAuth[k]))
            {
                oBody = new JObject { ["error"] = "invalid_grant" };
                return 400;
            }
            // Each refresh replaces the single stored token, so the access token handed out before
            // stops working at once, whereas Google's earlier access tokens stay valid until they
            // expire.
            _data["token"] = Guid.NewGuid().ToString("N");
            oBody = new JObject { ["access_token"] = _data["token"], ["expires_in"] = 3599, ["token_type"] = "Bearer" };
            return 200;
        }

        /// <summary>Routes one request; returns the HTTP status and sets the JSON body (null for an empty one).</summary>
        private static int Answer(HttpListenerRequest oRequest, HttpListenerResponse oResponse, out JToken oBody)
        {
            if (oRequest.HttpMethod == "POST" && oRequest.Url.AbsolutePath == "/token")
            {
                return RefreshToken(oRequest, out oBody);
            }
            // Every call outside /token must carry exactly the current token. No scope is checked,
            // unlike Google, which also rejects tokens lacking the API's scope.
            if (oRequest.Headers["Authorization"] != "Bearer " + (string)_data["token"])
            {
                return Error(401, "authError", "Request had invalid authentication credentials.", out oBody);
            }
            const string sRoot = "/admin/directory/v1/";
            string sPath = oRequest.Url.AbsolutePath;
            if (sPath.StartsWith("/drive/v3/") || sPath.StartsWith("/upload/drive/v3/"))
            {
                return AnswerDrive(oRequest, oResponse, out oBody);
            }
            if (!sPath.StartsWith(sRoot))
            {
                return Error(404, "notFound", "Not Found", out oBody);
            }
            string[] aParts = sPath.Substring(sRoot.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            Dictionary<string, string> oQuery = StandInHttpServer.ParseQuery(oRequest.Url.Query);
            Stream oStream = oRequest.Headers["Content-Encoding"] == "gzip" ? new GZipStream(oRequest.InputStream, CompressionMode.Decompress) : oRequest.InputStream;
            JObject oInput = oRequest.HasEntityBody ? JObject.Parse(new StreamReader(oStream, Encoding.UTF8).ReadToEnd()) : new JObject();
            string sRoute = oRequest.HttpMethod + " " + aParts[0] + "/" + aParts.Length;
            JObject oCustomer = (JObject)_data["customer"];
            if (aParts[0] == "customer" && aParts.Length > 2 && aParts[1] != "my_customer" && aParts[1] != (string)oCustomer["id"])
            {
                return Error(400, "badRequest", "Bad Request", out oBody);
            }
            oBody = null;
            if (sRoute == "GET users/1")
            {
                string sCustomer, sDomain;
                oQuery.TryGetValue("customer", out sCustomer);
                oQuery.TryGetValue("domain", out sDomain);
                if ((sCustomer == null && sDomain == null) || (sCustomer != null && sCustomer != "my_customer" && sCustomer != (string)oCustomer["id"]))
                {
                    return Error(400, "badRequest", "Bad Request", out oBody);
                }
                var aUsers = Search(Items("users").Where(u => sDomain == null || ((string)u["primaryEmail"]).EndsWith("@" + sDomain, StringComparison.OrdinalIgnoreCase)), oQuery, UserFields);
                // A query term or field that Search does not understand gives null here, so the
                // users list answers 404 Resource Not Found where Google answers 400 for a bad
                // query. The devices list answers 400.
                oBody = aUsers == null ? null : Page("users", Sort(aUsers, oQuery), oQuery);
            }
            else if (sRoute == "PUT users/2")
            {
                JObject oUser = (JObject)Items("users").FirstOrDefault(u => Same(u["id"], aParts[1]) || Same(u["primaryEmail"], aParts[1]));
                if (oUser != null)
                {
                    oUser.Merge(oInput);
                    Console.WriteLine("  user " + oUser["primaryEmail"] + " updated: " + oInput.ToString(Newtonsoft.Json.Formatting.None));
                    oBody = oUser;
                }
            }
            else if (sRoute == "GET groups/1")
            {
                string sDomain, sUserKey;
                oQuery.TryGetValue("domain", out sDomain);
                oQuery.TryGetValue("userKey", out sUserKey);
                var aGroups = Search(Items("groups").Where(g => (sDomain == null || ((string)g["email"]).EndsWith("@" + sDomain, StringComparison.OrdinalIgnoreCase))
                    && (sUserKey == null || Items(g, "members").Any(m => Same(m["email"], sUserKey) || Same(m["id"], sUserKey)))), oQuery, GroupFields);
                oBody = aGroups == null ? null : Page("groups", aGroups.Select(g => { var o = (JObject)g.DeepClone(); o.Remove("members"); return (JToken)o; }).ToList(), oQuery);
            }
            else if (sRoute == "GET groups/3" && aParts[2] == "members")
            {
                JToken oGroup = Items("groups").FirstOrDefault(g => Same(g["id"], aParts[1]) || Same(g["email"], aParts[1]));
                oBody = oGroup == null ? null : Page("members", Items(oGroup, "members").ToList(), oQuery);
            }
            else if (sRoute == "GET customers/2" && (aParts[1] == "my_customer" || aParts[1] == (string)oCustomer["id"]))
            {
                oBody = oCustomer;
            }
            else if (sRoute == "GET customer/3" && aParts[2] == "domains")
            {
                oBody = new JObject { ["domains"] = _data["domains"] };
            }
            else if (sRoute == "GET customer/3" && aParts[2] == "orgunits")
            {
                string sOu, sType;
                oQuery.TryGetValue("orgUnitPath", out sOu);
                oQuery.TryGetValue("type", out sType);
                string sParent = Ou(sOu);
                var aOus = Items("orgUnits").Where(o => sType == "all" ? InOu(o["orgUnitPath"], sParent) && Ou((string)o["orgUnitPath"]) != sParent : ParentOu((string)o["orgUnitPath"]) == sParent);
                oBody = new JObject();
                if (aOus.Any())
                {
                    oBody["organizationUnits"] = new JArray(aOus);
                }
            }
            else if (oRequest.HttpMethod == "GET" && aParts[0] == "customer" && aParts.Length > 3 && aParts[2] == "orgunits")
            {
                string sOu = Ou(string.Join("/", aParts.Skip(3)));
                oBody = Items("orgUnits").FirstOrDefault(o => Ou((string)o["orgUnitPath"]) == sOu);
            }
            else if (aParts[0] == "customer" && aParts.Length > 3 && aParts[2] == "devices" && aParts[3] == "chromeos")
            {
                return AnswerDevices(oRequest.HttpMethod, aParts, oQuery, oInput, out oBody);
            }
            return oBody == null ? Error(404, "notFound", "Resource Not Found: " + string.Join("/", aParts), out oBody) : 200;
        }

        /// <summary>
        /// Drive v3. GET drive/v3/files lists the data's "files" (paged by "pageToken" and "pageSize"). A resumable upload
        /// is POST upload/drive/v3/files?uploadType=resumable with the metadata, whose parents must be folders of "files",
        /// answered with the session URI in Location; then PUTs of the content to that URI with Content-Range: the one
        /// that completes the size adds the file to "files" and answers it, an earlier one answers 308 with the Range kept.
        /// </summary>
        private static int AnswerDrive(HttpListenerRequest oRequest, HttpListenerResponse oResponse, out JToken oBody)
        {
            Dictionary<string, string> oQuery = StandInHttpServer.ParseQuery(oRequest.Url.Query);
            string sRoute = oRequest.HttpMethod + " " + oRequest.Url.AbsolutePath, sValue;
            Stream oStream = oRequest.Headers["Content-Encoding"] == "gzip" ? new GZipStream(oRequest.InputStream, CompressionMode.Decompress) : oRequest.InputStream;
            if (sRoute == "GET /drive/v3/files")
            {
                if (oQuery.TryGetValue("pageSize", out sValue))
                {
                    oQuery["maxResults"] = sValue;
                }
                // The Drive list ignores q, fields and orderBy and returns every entry of "files"
                // with all its stored properties, while Google filters by q and trims each file to
                // the requested fields.
                oBody = Page("files", Items("files").ToList(), oQuery);
                oBody["kind"] = "drive#fileList";
                return 200;
            }
            if (sRoute == "POST /upload/drive/v3/files" && oQuery.TryGetValue("uploadType", out sValue) && sValue == "resumable")
            {
                JObject oFile = oRequest.HasEntityBody ? JObject.Parse(new StreamReader(oStream, Encoding.UTF8).ReadToEnd()) : new JObject();
                string sMissing = Items(oFile, "parents").Select(p => (string)p).FirstOrDefault(p => !Items("files").Any(f => Same(f["id"], p) && (string)f["mimeType"] == FolderType));
                if (sMissing != null)
                {
                    return Error(404, "notFound", "File not found: " + sMissing + ".", out oBody);
                }
                string sId = Guid.NewGuid().ToString("N");
                string sType = oRequest.Headers["X-Upload-Content-Type"];
                oFile["kind"] = "drive#file";
                oFile["id"] = sId;
                // The content type comes only from the X-Upload-Content-Type header and overwrites
                // any mimeType the metadata sets, which Google would keep.
                oFile["mimeType"] = string.IsNullOrEmpty(sType) ? "application/octet-stream" : sType;
                _oUploads[sId] = oFile;
                _oContents[sId] = new MemoryStream();
                oResponse.RedirectLocation = new Uri(oRequest.Url, "/upload/drive/v3/files?uploadType=resumable&upload_id=" + sId).ToString();
                oBody = null;
                return 200;
            }
            if (sRoute == "PUT /upload/drive/v3/files" && oQuery.TryGetValue("upload_id", out sValue) && _oUploads.ContainsKey(sValue))
            {
                // Each PUT is appended whatever start offset its Content-Range names, and
                // completion is judged only by the total after the slash. For example, a first PUT
                // of 10 bytes with "bytes 0-9/20" gets 308 and Range bytes=0-9, and the next 10
                // bytes reach 20 and complete the file. Google places each chunk at its stated
                // offset.
                oStream.CopyTo(_oContents[sValue]);
                long nReceived = _oContents[sValue].Length;
                if ((oRequest.Headers["Content-Range"] ?? "").Split('/').Last() != nReceived.ToString())
                {
                    if (nReceived > 0)
                    {
                        oResponse.Headers["Range"] = "bytes=0-" + (nReceived - 1);
                    }
                    oBody = null;
                    return 308;
                }
                JObject oFile = _oUploads[sValue];
                _oUploads.Remove(sValue);
                oFile["size"] = nReceived.ToString();
                if (_data["files"] == null)
                {
                    _data["files"] = new JArray();
                }
                ((JArray)_data["files"]).Add(oFile);
                Console.WriteLine("  file " + oFile["name"] + " (" + nReceived + " bytes) uploaded as " + sValue + " into " + string.Join(", ", Items(oFile, "parents")));
                oBody = oFile;
                return 200;
            }
            return Error(404, "notFound", "Not Found", out oBody);
        }

        /// <summary>customer/{id}/devices/chromeos[/{deviceId}[/action] | /moveDevicesToOu | /{deviceId}:issueCommand].</summary>
        private static int AnswerDevices(string sMethod, string[] aParts, Dictionary<string, string> oQuery, JObject oInput, out JToken oBody)
        {
            oBody = null;
            string sDevice = aParts.Length > 4 ? aParts[4] : null;
            if (sMethod == "GET" && aParts.Length == 4)
            {
                string sOu, sChildren, sProjection;
                oQuery.TryGetValue("orgUnitPath", out sOu);
                oQuery.TryGetValue("includeChildOrgunits", out sChildren);
                oQuery.TryGetValue("projection", out sProjection);
                var aDevices = Search(Items("chromeosdevices").Where(d => sOu == null || (sChildren == "true" ? InOu(d["orgUnitPath"], Ou(sOu)) : Ou((string)d["orgUnitPath"]) == Ou(sOu))), oQuery, DeviceFields);
                if (aDevices == null)
                {
                    return Error(400, "invalid", "Invalid Input: query", out oBody);
                }
                var aSorted = Sort(aDevices, oQuery);
                oBody = Page("chromeosdevices", sProjection == "BASIC" ? aSorted.Select(d => (JToken)new JObject(((JObject)d).Properties().Where(p => !(p.Value is JContainer)))).ToList() : aSorted, oQuery);
                return 200;
            }
            if (sMethod == "POST" && sDevice == "moveDevicesToOu" && aParts.Length == 5)
            {
                string sOu;
                oQuery.TryGetValue("orgUnitPath", out sOu);
                if (!Items("orgUnits").Any(o => Ou((string)o["orgUnitPath"]) == Ou(sOu)))
                {
                    return Error(400, "invalid", "Invalid Input: orgUnitPath", out oBody);
                }
                var aDevices = Items(oInput, "deviceIds").Select(i => Items("chromeosdevices").FirstOrDefault(d => Same(d["deviceId"], (string)i))).ToList();
                if (aDevices.Count == 0 || aDevices.Contains(null))
                {
                    return Error(400, "invalid", "Invalid Input: deviceIds", out oBody);
                }
                foreach (JToken oDevice in aDevices)
                {
                    oDevice["orgUnitPath"] = Ou(sOu);
                    Console.WriteLine("  device " + oDevice["deviceId"] + " moved to " + Ou(sOu));
                }
                return 200;
            }
            if (sDevice != null && sDevice.EndsWith(":issueCommand"))
            {
                sDevice = sDevice.Substring(0, sDevice.Length - ":issueCommand".Length);
            }
            JToken oFound = Items("chromeosdevices").FirstOrDefault(d => Same(d["deviceId"], sDevice));
            if (oFound == null)
            {
                return Error(404, "notFound", "Resource Not Found: " + sDevice, out oBody);
            }
            if (sMethod == "PUT" && aParts.Length == 5)
            {
                foreach (string sKey in new[] { "annotatedUser", "annotatedLocation", "annotatedAssetId", "notes", "orgUnitPath" })
                {
                    if (oInput[sKey] != null)
                    {
                        oFound[sKey] = oInput[sKey];
                        Console.WriteLine("  device " + sDevice + " " + sKey + " = " + oInput[sKey]);
                    }
                }
                oBody = oFound;
                return 200;
            }
            if (sMethod == "POST" && aParts.Length == 6 && aParts[5] == "action")
            {
                string sAction = (string)oInput["action"], sReason = (string)oInput["deprovisionReason"];
                var oStatus = new Dictionary<string, string> { { "disable", "DISABLED" }, { "reenable", "ACTIVE" }, { "deprovision", "DEPROVISIONED" } };
                if (sAction == null || !oStatus.ContainsKey(sAction) || (sAction == "deprovision" && !DeprovisionReasons.Contains(sReason)))
                {
                    return Error(400, "invalid", "Invalid Input: action", out oBody);
                }
                oFound["status"] = oStatus[sAction];
                Console.WriteLine("  device " + sDevice + " " + sAction + (sReason == null ? "" : " (" + sReason + ")") + ": status " + oStatus[sAction]);
                return 200;
            }
            if (sMethod == "POST" && aParts.Length == 5 && aParts[4].EndsWith(":issueCommand") && !string.IsNullOrEmpty((string)oInput["commandType"]))
            {
                // Command IDs count up from 1 for each run of this server and are kept only in
                // memory. Their state stays PENDING, since nothing here ever carries a command
                // out.
                _lastCommandId++;
                if (_data["commands"] == null)
                {
                    _data["commands"] = new JArray();
                }
                ((JArray)_data["commands"]).Add(new JObject { ["commandId"] = _lastCommandId, ["deviceId"] = sDevice, ["type"] = oInput["commandType"], ["state"] = "PENDING" });
                Console.WriteLine("  device " + sDevice + " command " + oInput["commandType"] + " issued as " + _lastCommandId);
                oBody = new JObject { ["commandId"] = _lastCommandId.ToString() };
                return 200;
            }
            return Error(400, "invalid", "Invalid Input", out oBody);
        }

        /// <summary>
        /// Keeps the items for which every "field=value", "field:value" (prefix) or field='quoted value' term of
        /// the "query" parameter holds; "a..b" is a date range on the date fields, orgUnitPath takes children too.
        /// Null when a term or field is not understood.
        /// </summary>
        private static List<JToken> Search(IEnumerable<JToken> oItems, Dictionary<string, string> oQuery, Dictionary<string, string> oFields)
        {
            string sQuery;
            oQuery.TryGetValue("query", out sQuery);
            sQuery = sQuery ?? "";
            List<JToken> aResult = oItems.ToList();
            if (Term.Replace(sQuery, " ").Trim().Length > 0)
            {
                return null;
            }
            foreach (Match oTerm in Term.Matches(sQuery))
            {
                string sPath;
                if (!oFields.TryGetValue(oTerm.Groups["field"].Value, out sPath))
                {
                    return null;
                }
                string sOp = oTerm.Groups["op"].Value, sValue = oTerm.Groups["value"].Value;
                aResult = aResult.Where(o => Holds(o.SelectToken(sPath), sPath, sOp, sValue)).ToList();
            }
            return aResult;
        }

        private static bool Holds(JToken oValue, string sPath, string sOp, string sValue)
        {
            if (sPath == "orgUnitPath")
            {
                return InOu(oValue, Ou(sValue));
            }
            if (sPath == "lastSync" || sPath == "lastEnrollmentTime")
            {
                string[] aRange = sValue.Contains("..") ? sValue.Split(new[] { ".." }, StringSplitOptions.None) : new[] { sValue, sValue };
                DateTime? oAt = Date((string)oValue), oFrom = Date(aRange[0]), oTo = Date(aRange[1]);
                return oAt != null && (oFrom == null || oAt >= oFrom) && (oTo == null || oAt <= oTo);
            }
            bool bFlag;
            string sText = (string)oValue ?? (bool.TryParse(sValue, out bFlag) ? "false" : "");
            return sOp == "=" ? sText.Equals(sValue, StringComparison.OrdinalIgnoreCase) : sText.StartsWith(sValue, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime? Date(string sText)
        {
            DateTime oAt;
            return DateTime.TryParse(sText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out oAt) ? oAt : (DateTime?)null;
        }

        /// <summary>Orders by the "orderBy" parameter: a field of the item, or "givenName" of a user.</summary>
        private static List<JToken> Sort(List<JToken> aItems, Dictionary<string, string> oQuery)
        {
            string sOrder;
            if (!oQuery.TryGetValue("orderBy", out sOrder))
            {
                return aItems;
            }
            string sPath = sOrder == "givenName" ? "name.givenName" : sOrder;
            return aItems.OrderBy(o => (string)o.SelectToken(sPath) ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>{"key":[...page...],"nextPageToken":"offset"}, the key left out on an empty page.</summary>
        private static JObject Page(string sKey, List<JToken> aAll, Dictionary<string, string> oQuery)
        {
            string sValue;
            // Page tokens are plain offsets, so a token of "200" starts at the 201st item, and
            // int.Parse throws on any other text, while Google's tokens are opaque. maxResults has
            // no upper bound here, whereas Google limits the page size.
            int nStart = oQuery.TryGetValue("pageToken", out sValue) && sValue != "" ? int.Parse(sValue) : 0;
            int nSize = oQuery.TryGetValue("maxResults", out sValue) ? int.Parse(sValue) : 100;
            var oResult = new JObject();
            if (nStart < aAll.Count)
            {
                oResult[sKey] = new JArray(aAll.Skip(nStart).Take(nSize).Select(o => o.DeepClone()));
            }
            if (nStart + nSize < aAll.Count)
            {
                oResult["nextPageToken"] = (nStart + nSize).ToString();
            }
            return oResult;
        }

        private static IEnumerable<JToken> Items(string sKey)
        {
            return Items(_data, sKey);
        }

        private static IEnumerable<JToken> Items(JToken oParent, string sKey)
        {
            return (IEnumerable<JToken>)oParent[sKey] ?? new JArray();
        }

        private static bool Same(JToken oValue, string sText)
        {
            return string.Equals((string)oValue, sText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An org unit path with one leading and no trailing slash ("Staff/A/" gives "/Staff/A"; null gives "/").</summary>
        private static string Ou(string sPath)
        {
            return "/" + (sPath ?? "").Trim('/');
        }

        private static string ParentOu(string sPath)
        {
            string sOu = Ou(sPath);
            return sOu == "/" ? null : Ou(sOu.Substring(0, sOu.LastIndexOf('/')));
        }

        /// <summary>True when the path is the org unit or one of its children.</summary>
        private static bool InOu(JToken oPath, string sOu)
        {
            string sItem = Ou((string)oPath);
            return sItem == sOu || sOu == "/" || sItem.StartsWith(sOu + "/", StringComparison.Ordinal);
        }

        private static int Error(int nCode, string sReason, string sMessage, out JToken oBody)
        {
            oBody = new JObject { ["error"] = new JObject { ["code"] = nCode, ["message"] = sMessage, ["errors"] = new JArray(new JObject { ["message"] = sMessage, ["domain"] = "global", ["reason"] = sReason }) } };
            return nCode;
        }
    }
}
