// Stands in for the OneRoster rostering web API (OAuth client-credentials token and the
// ims/oneroster/v1p1 schools, teachers and students calls) in the shape RecordImporter's
// OneRosterImporter reads ({"orgs":{"school":[...]}}, {"users":{"staff"|"student":[...]}}, "sourceId").
// Usage: mono OneRosterServer.exe PORT DATAFILE; every answer comes from DATAFILE (see sample.json).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OneRosterServer
{
    /// <summary>
    /// Answers one request at a time. Lists are always arrays; a page past the end is an empty list
    /// ({"users":{"student":[]}}), as the rostering service answers it.
    /// </summary>
    internal static class Program
    {
        private static JObject _data;
        private static readonly HashSet<string> _tokens = new HashSet<string>();

        private static int Main(string[] args)
        {
            _data = StandInHttpServer.Load(args, "OneRosterServer.exe");
            if (_data == null)
            {
                return 2;
            }
            StandInHttpServer.Serve(args[0], oContext => { string sBody; int nStatus = Answer(oContext.Request, out sBody); return Tuple.Create(nStatus, sBody); }, sMessage => new JObject { ["error"] = sMessage }.ToString());
            return 0;
        }

        /// <summary>Routes one request; returns the HTTP status and sets the JSON body.</summary>
        private static int Answer(HttpListenerRequest oRequest, out string sBody)
        {
            string sPath = oRequest.Url.AbsolutePath.TrimEnd('/');
            Dictionary<string, string> oQuery = StandInHttpServer.ParseQuery(oRequest.Url.Query);
            sBody = "{}";
            if (oRequest.HttpMethod == "POST" && sPath == "/API/oauth/access_token")
            {
                return StandInHttpServer.IssueToken(oRequest, _data, _tokens, "bearer", out sBody);
            }
            if (!StandInHttpServer.HasIssuedToken(oRequest, _tokens))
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

        /// <summary>"limit" items (default 100) from "offset" (default 0): {"wrapper":{"key":[...]}}, the list empty past the end.</summary>
        private static JObject Page(string sWrapper, string sKey, IEnumerable<JToken> oAll, Dictionary<string, string> oQuery)
        {
            string sValue;
            int nLimit = oQuery.TryGetValue("limit", out sValue) ? int.Parse(sValue) : 100;
            int nOffset = oQuery.TryGetValue("offset", out sValue) ? int.Parse(sValue) : 0;
            List<JToken> aAll = oAll.ToList();
            var oInner = new JObject();
            oInner[sKey] = new JArray(aAll.Skip(nOffset).Take(nLimit));
            return new JObject { [sWrapper] = oInner };
        }
    }
}
