// Stands in for the OneRoster rostering web API (OAuth client-credentials token and the
// ims/oneroster/v1p1 schools, teachers and students calls) in the shape RecordImporter's
// OneRosterImporter reads ({"orgs":{"school":[...]}}, {"users":{"staff"|"student":[...]}}, "sourceId").
// Usage: mono OneRosterServer.exe PORT DATAFILE; every answer comes from DATAFILE (see sample.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OneRosterServer
{
    /// <summary>
    /// Answers one request at a time. Lists are always arrays; a page past the end is the wrapper
    /// without its list key ({"users":{}}), which is how the importer stops paging.
    /// </summary>
    internal static class Program
    {
        private static JObject _data;
        private static readonly HashSet<string> _tokens = new HashSet<string>();

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: OneRosterServer.exe PORT DATAFILE");
                return 2;
            }
            _data = JObject.Parse(File.ReadAllText(args[1]));
            string sPrefix = "http://127.0.0.1:" + args[0] + "/";
            var oListener = new HttpListener();
            oListener.Prefixes.Add(sPrefix);
            oListener.Start();
            Console.WriteLine("listening on " + sPrefix);
            while (true)
            {
                HttpListenerContext oContext = oListener.GetContext();
                int nStatus;
                string sBody;
                try
                {
                    nStatus = Answer(oContext.Request, out sBody);
                }
                catch (Exception oEx)
                {
                    nStatus = 500;
                    sBody = new JObject { ["error"] = oEx.Message }.ToString();
                }
                Console.WriteLine(oContext.Request.HttpMethod + " " + oContext.Request.RawUrl + " -> " + nStatus);
                byte[] aBytes = Encoding.UTF8.GetBytes(sBody);
                oContext.Response.StatusCode = nStatus;
                oContext.Response.ContentType = "application/json";
                oContext.Response.OutputStream.Write(aBytes, 0, aBytes.Length);
                oContext.Response.Close();
            }
        }

        /// <summary>Routes one request; returns the HTTP status and sets the JSON body.</summary>
        private static int Answer(HttpListenerRequest oRequest, out string sBody)
        {
            string sPath = oRequest.Url.AbsolutePath.TrimEnd('/');
            Dictionary<string, string> oQuery = ParseQuery(oRequest.Url.Query);
            sBody = "{}";
            if (oRequest.HttpMethod == "POST" && sPath == "/API/oauth/access_token")
            {
                return IssueToken(oRequest, out sBody);
            }
            string sAuth = oRequest.Headers["Authorization"] ?? "";
            if (!sAuth.StartsWith("Bearer ") || !_tokens.Contains(sAuth.Substring(7)))
            {
                sBody = "{\"error\":\"invalid_token\"}";
                return 401;
            }
            if (oRequest.HttpMethod != "GET")
            {
                return 404;
            }
            JArray aSchools = (JArray)_data["schools"];
            Match oMatch;
            JToken oResult = null;
            if (sPath == "/ims/oneroster/v1p1/schools")
            {
                oResult = Page("orgs", "school", aSchools.Select(s => { var o = (JObject)s.DeepClone(); o.Remove("teachers"); o.Remove("students"); return o; }), oQuery);
            }
            else if ((oMatch = Regex.Match(sPath, "^/ims/oneroster/v1p1/schools/([^/]*)/(teachers|students)$")).Success)
            {
                JToken oSchool = aSchools.FirstOrDefault(s => (string)s["sourceId"] == oMatch.Groups[1].Value);
                if (oSchool != null)
                {
                    string sList = oMatch.Groups[2].Value;
                    oResult = Page("users", sList == "teachers" ? "staff" : "student", (JArray)oSchool[sList] ?? new JArray(), oQuery);
                }
            }
            if (oResult == null)
            {
                sBody = "{\"error\":\"not found\"}";
                return 404;
            }
            sBody = oResult.ToString();
            return 200;
        }

        /// <summary>Client-credentials grant: HTTP Basic client id and secret from the data file.</summary>
        private static int IssueToken(HttpListenerRequest oRequest, out string sBody)
        {
            string sForm = new StreamReader(oRequest.InputStream, Encoding.UTF8).ReadToEnd();
            string sGrant;
            ParseQuery(sForm).TryGetValue("grant_type", out sGrant);
            string sExpected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)_data["client_id"] + ":" + (string)_data["client_secret"]));
            if (oRequest.Headers["Authorization"] != sExpected)
            {
                sBody = "{\"error\":\"invalid_client\"}";
                return 401;
            }
            if (sGrant != "client_credentials")
            {
                sBody = "{\"error\":\"unsupported_grant_type\"}";
                return 400;
            }
            byte[] aRandom = new byte[24];
            using (var oRng = new RNGCryptoServiceProvider())
            {
                oRng.GetBytes(aRandom);
            }
            string sToken = BitConverter.ToString(aRandom).Replace("-", "").ToLowerInvariant();
            _tokens.Add(sToken);
            sBody = new JObject { ["access_token"] = sToken, ["token_type"] = "bearer", ["expires_in"] = "3600" }.ToString();
            return 200;
        }

        /// <summary>"limit" items (default 100) from "offset" (default 0): {"wrapper":{"key":[...]}}, or {"wrapper":{}} past the end.</summary>
        private static JObject Page(string sWrapper, string sKey, IEnumerable<JToken> oAll, Dictionary<string, string> oQuery)
        {
            string sValue;
            int nLimit = oQuery.TryGetValue("limit", out sValue) ? int.Parse(sValue) : 100;
            int nOffset = oQuery.TryGetValue("offset", out sValue) ? int.Parse(sValue) : 0;
            List<JToken> aAll = oAll.ToList();
            var oInner = new JObject();
            if (nLimit > 0 && nOffset >= 0 && nOffset < aAll.Count)
            {
                oInner[sKey] = new JArray(aAll.Skip(nOffset).Take(nLimit));
            }
            return new JObject { [sWrapper] = oInner };
        }

        /// <summary>Splits "a=1&amp;b=2" into names and values.</summary>
        private static Dictionary<string, string> ParseQuery(string sQuery)
        {
            var oResult = new Dictionary<string, string>();
            foreach (string sPair in sQuery.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int nAt = sPair.IndexOf('=');
                string sName = WebUtility.UrlDecode(nAt < 0 ? sPair : sPair.Substring(0, nAt));
                oResult[sName] = nAt < 0 ? "" : WebUtility.UrlDecode(sPair.Substring(nAt + 1));
            }
            return oResult;
        }
    }
}
