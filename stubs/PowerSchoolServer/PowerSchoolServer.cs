// Stands in for the PowerSchool web API (OAuth client-credentials token and the ws/v1 district, school,
// staff, student and student-extension calls) that RecordImporter's PowerSchoolImporter makes.
// Usage: mono PowerSchoolServer.exe PORT DATAFILE; every answer comes from DATAFILE (see sample.json).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PowerSchoolServer
{
    /// <summary>
    /// Answers one request at a time. Lists are always arrays; a page past the end is the wrapper
    /// without its list key ({"students":{}}), which is how the importer stops paging.
    /// </summary>
    internal static class Program
    {
        private static JObject _data;
        private static readonly HashSet<string> _tokens = new HashSet<string>();

        private static int Main(string[] args)
        {
            _data = StandInHttpServer.Load(args, "PowerSchoolServer.exe");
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
            if (oRequest.HttpMethod == "POST" && sPath == "/oauth/access_token")
            {
                return StandInHttpServer.IssueToken(oRequest, _data, _tokens, "Bearer", out sBody);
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
            if (sPath == "/ws/v1/district")
            {
                oResult = new JObject { ["district"] = _data["district"] };
            }
            else if (sPath == "/ws/v1/district/school")
            {
                oResult = Page("schools", "school", aSchools.Select(s => { var o = (JObject)s.DeepClone(); o.Remove("staff"); o.Remove("students"); return o; }), oQuery);
            }
            else if ((oMatch = Regex.Match(sPath, "^/ws/v1/school/([^/]+)/(staff|student)$")).Success)
            {
                string sId = oMatch.Groups[1].Value;
                JToken oSchool = aSchools.FirstOrDefault(s => (string)s["id"] == sId);
                if (oMatch.Groups[2].Value == "staff")
                {
                    var aStaff = (JArray)(sId == "0" ? _data["district_office_staff"] : oSchool?["staff"]);
                    if (sId == "0" || oSchool != null)
                    {
                        oResult = Page("staffs", "staff", aStaff ?? new JArray(), oQuery);
                    }
                }
                else if (oSchool != null)
                {
                    string sFilter;
                    oQuery.TryGetValue("q", out sFilter);
                    oResult = Page("students", "student", ((JArray)oSchool["students"] ?? new JArray()).Where(s => Matches(s, sFilter)), oQuery);
                }
            }
            else if ((oMatch = Regex.Match(sPath, "^/ws/v1/student/([^/]+)$")).Success)
            {
                oResult = StudentWithExtension(oMatch.Groups[1].Value, oQuery);
            }
            if (oResult == null)
            {
                sBody = "{\"error\":\"not found\"}";
                return 404;
            }
            sBody = oResult.ToString();
            return 200;
        }

        /// <summary>
        /// One student of any school, with the first table named in "extensions" that the data file
        /// holds for it, as the single object _table_extension; null when the student is unknown.
        /// </summary>
        private static JToken StudentWithExtension(string sId, Dictionary<string, string> oQuery)
        {
            JToken oStudent = _data["schools"].SelectMany(s => (JArray)s["students"] ?? new JArray()).FirstOrDefault(s => (string)s["id"] == sId);
            if (oStudent == null)
            {
                return null;
            }
            var oBody = (JObject)oStudent.DeepClone();
            string sTables;
            oQuery.TryGetValue("extensions", out sTables);
            var oTables = (JObject)_data["extensions"]?[sId];
            string sTable = (sTables ?? "").Split(',').FirstOrDefault(t => oTables?[t] != null);
            if (sTable != null)
            {
                var aFields = new JArray(((JObject)oTables[sTable]).Properties().Select(p => new JObject { ["name"] = p.Name, ["value"] = p.Value }));
                oBody["_extension_data"] = new JObject { ["_table_extension"] = new JObject { ["name"] = sTable, ["_field"] = aFields } };
            }
            return new JObject { ["student"] = oBody };
        }

        /// <summary>True when every "path==value" condition of q (";" between them) holds on the item.</summary>
        private static bool Matches(JToken oItem, string sFilter)
        {
            foreach (string sCondition in (sFilter ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int nAt = sCondition.IndexOf("==");
                if (nAt < 0 || (string)oItem.SelectToken(sCondition.Substring(0, nAt)) != sCondition.Substring(nAt + 2))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Page "page" (1-based) of "pagesize" items (default 100): {"wrapper":{"key":[...]}}, or {"wrapper":{}} past the end.</summary>
        private static JObject Page(string sWrapper, string sKey, IEnumerable<JToken> oAll, Dictionary<string, string> oQuery)
        {
            string sValue;
            int nSize = oQuery.TryGetValue("pagesize", out sValue) ? int.Parse(sValue) : 100;
            int nPage = oQuery.TryGetValue("page", out sValue) ? int.Parse(sValue) : 1;
            int nStart = (nPage - 1) * nSize;
            List<JToken> aAll = oAll.ToList();
            var oInner = new JObject();
            if (nSize > 0 && nStart >= 0 && nStart < aAll.Count)
            {
                oInner[sKey] = new JArray(aAll.Skip(nStart).Take(nSize));
            }
            return new JObject { [sWrapper] = oInner };
        }
    }
}
