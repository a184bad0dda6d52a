// Stands in for the Microsoft Graph API v1.0 (groups, a group's members, Intune managed devices, Entra devices) that
// the Microsoft.Graph stand-in calls for RecordImporter's Azure import.
// Usage: mono GraphServer.exe PORT DATAFILE; every answer comes from DATAFILE (see sample.json).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    /// <summary>
    /// Answers one request at a time, with Graph's error shape {"error":{"code","message"}}. A request needs the data
    /// file's "token" as its bearer token. Collections take $filter=displayName eq '...' and come in pages of the data
    /// file's "pageSize" (default 100) items, each but the last with an @odata.nextLink ($skiptoken is the offset).
    /// </summary>
    internal static class Program
    {
        private static readonly Regex DisplayNameEq = new Regex(@"^\s*displayName\s+eq\s+'((?:[^']|'')*)'\s*$");
        private static JObject _data;

        private static int Main(string[] args)
        {
            _data = StandInHttpServer.Load(args, "GraphServer.exe");
            if (_data == null)
            {
                return 2;
            }
            StandInHttpServer.Serve(args[0], oContext => { JObject oBody; int nStatus = Answer(oContext.Request, out oBody); return Tuple.Create(nStatus, oBody.ToString()); }, sMessage => { JObject oBody; Error(500, "generalException", sMessage, out oBody); return oBody.ToString(); });
            return 0;
        }

        /// <summary>Routes one request (under an optional /v1.0); returns the HTTP status and sets the JSON body.</summary>
        private static int Answer(HttpListenerRequest oRequest, out JObject oBody)
        {
            string sAuth = oRequest.Headers["Authorization"];
            if (string.IsNullOrEmpty(sAuth))
            {
                return Error(401, "InvalidAuthenticationToken", "Access token is empty.", out oBody);
            }
            if (sAuth != "Bearer " + (string)_data["token"])
            {
                return Error(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.", out oBody);
            }
            string sPath = oRequest.Url.AbsolutePath.TrimEnd('/');
            sPath = sPath.StartsWith("/v1.0") ? sPath.Substring(5) : sPath;
            string[] aParts = sPath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (oRequest.HttpMethod != "GET")
            {
                return Error(405, "Request_BadRequest", "Only GET is served here.", out oBody);
            }
            if (aParts.Length == 1 && (aParts[0] == "groups" || aParts[0] == "devices"))
            {
                return Page(oRequest, Items(aParts[0]).Select(i => Without(i, "members")), out oBody);
            }
            if (aParts.Length == 2 && aParts[0] == "deviceManagement" && aParts[1] == "managedDevices")
            {
                return Page(oRequest, Items("managedDevices"), out oBody);
            }
            if (aParts.Length == 3 && aParts[0] == "groups" && aParts[2] == "members")
            {
                JToken oGroup = Items("groups").FirstOrDefault(g => (string)g["id"] == aParts[1]);
                if (oGroup == null)
                {
                    return Error(404, "Request_ResourceNotFound", "Resource '" + aParts[1] + "' does not exist or one of its queried reference-property objects are not present.", out oBody);
                }
                var aMembers = (oGroup["members"] ?? new JArray()).Select(m => Items("users").FirstOrDefault(u => (string)u["id"] == (string)m)).Where(u => u != null);
                return Page(oRequest, aMembers.Select(u => { var o = (JObject)u.DeepClone(); o.AddFirst(new JProperty("@odata.type", "#microsoft.graph.user")); return (JToken)o; }), out oBody);
            }
            return Error(400, "BadRequest", "Resource not found for the segment '" + aParts[0] + "'.", out oBody);
        }

        /// <summary>The page of the items that $filter keeps, from the offset $skiptoken, with the link to the next one.</summary>
        private static int Page(HttpListenerRequest oRequest, IEnumerable<JToken> aItems, out JObject oBody)
        {
            string sFilter = oRequest.QueryString["$filter"];
            if (sFilter != null)
            {
                Match oMatch = DisplayNameEq.Match(sFilter);
                if (!oMatch.Success)
                {
                    return Error(400, "Request_UnsupportedQuery", "Unsupported or invalid query filter clause specified: " + sFilter, out oBody);
                }
                string sName = oMatch.Groups[1].Value.Replace("''", "'");
                aItems = aItems.Where(i => string.Equals((string)i["displayName"], sName, StringComparison.OrdinalIgnoreCase));
            }
            int nSkip;
            int.TryParse(oRequest.QueryString["$skiptoken"], out nSkip);
            int nSize = (int?)_data["pageSize"] ?? 100;
            List<JToken> aAll = aItems.ToList();
            oBody = new JObject { ["value"] = new JArray(aAll.Skip(nSkip).Take(nSize)) };
            if (nSkip + nSize < aAll.Count)
            {
                string sBase = oRequest.Url.GetLeftPart(UriPartial.Path);
                oBody["@odata.nextLink"] = sBase + "?" + (sFilter == null ? "" : "$filter=" + Uri.EscapeDataString(sFilter) + "&") + "$skiptoken=" + (nSkip + nSize);
            }
            return 200;
        }

        private static IEnumerable<JToken> Items(string sName)
        {
            return _data[sName] ?? new JArray();
        }

        private static JToken Without(JToken oItem, string sProperty)
        {
            var oCopy = (JObject)oItem.DeepClone();
            oCopy.Remove(sProperty);
            return oCopy;
        }

        private static int Error(int nStatus, string sCode, string sMessage, out JObject oBody)
        {
            oBody = new JObject { ["error"] = new JObject { ["code"] = sCode, ["message"] = sMessage } };
            return nStatus;
        }
    }
}
