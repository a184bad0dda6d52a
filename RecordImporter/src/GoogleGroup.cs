/*
 * Reads a Google group's member emails one page at a time, first resolving the group name to its
 * ID and logging every group in the tenant when the name finds no match. All calls go through
 * GoogleConnector.ExecuteRequest with MAX_RETRIES retries and a 2000 ms base wait, so a
 * rate-limited request can block for minutes before null comes back.
 */
namespace RecordImporter
{
    using Google.Apis.Admin.Directory.directory_v1;
    using Google.Apis.Admin.Directory.directory_v1.Data;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a Google Group
    /// https://developers.google.com/admin-sdk/directory/v1/guides/manage-groups
    /// </summary>
    public class GoogleGroup
    {
        /// <summary>
        /// With the 2000 ms base wait used throughout, exhausting all 20 retries sleeps 2000 ms
        /// times 1+2+...+20, which is 420 s in total.
        /// </summary>
        private const int MAX_RETRIES = 20;

        private DirectoryService _gdirectorySvc;
        private MqCenCore.ImportRule _importRule;
        private string _groupName;

        public GoogleGroup(string groupName, DirectoryService gdirectorySvc, MqCenCore.ImportRule importRule)
        {
            _gdirectorySvc = gdirectorySvc;
            _importRule = importRule;
            _groupName = groupName;
        }

        /// <summary>
        /// Callers pass null the first time, then hand back the same request, whose PageToken this sets
        /// to the next page's (empty after the last page); ref lets the created request reach the caller.
        /// </summary>
        public List<string> GetMemberUsers_OnePage(ref MembersResource.ListRequest request){
            List<string> userList = new List<string>();
            string infoPageToken = DateTime.Now + ": Querying users in group " + _groupName + " from the Google tenant:" + _importRule.TenantID;

            try
            {
                if (request == null)
                { 
                    // Only the first call resolves the group key, and later pages reuse the
                    // request built here.
                    string groupKey = GetID();
                    // GetID already falls back to the name, and this check covers an empty result.
                    if (string.IsNullOrEmpty(groupKey))
                    {
                        groupKey = _groupName;
                    }

                    request = _gdirectorySvc.Members.List(groupKey);
                    request.MaxResults = 100;
                }

                if (!string.IsNullOrEmpty(request.PageToken))
                {
                    infoPageToken += "... getting next page with page token " + request.PageToken;
                }
                _importRule.Logger.LogInformation(infoPageToken);

                // If this returns null, because retries ran out or the error was not retryable,
                // PageToken stays as it was and an empty list is returned.
                var members = GoogleConnector.ExecuteRequest(request, MAX_RETRIES, 2000, _importRule, request.PageToken);
                
                if (members != null)
                {
                    // A null or empty NextPageToken after the last page is the caller's signal to
                    // stop.
                    request.PageToken = members.NextPageToken;
                    var items = members.MembersValue;
                    if (items != null && items.Count > 0)
                    {
                        foreach (var item in items)
                        {
                            userList.Add(item.Email);
                        }
                    }
                }

                _importRule.Logger.LogInformation("Member Users: " + VNString.JSON_Serialize(userList));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return userList;
        }

        /// <summary>
        /// Searches the tenant's groups by exact name and returns the ID of the first match. When
        /// nothing matches, the request gives up, or the name is empty, it returns the name
        /// unchanged.
        /// </summary>
        public string GetID()
        {
            string groupKey = _groupName;
            try
            {
                if (!string.IsNullOrEmpty(_groupName))
                {
                    GroupsResource.ListRequest request = _gdirectorySvc.Groups.List();
                    request.Customer = _importRule.TenantID;
                    request.Query = "name=" + VNString.SurroundSingleQuote(_groupName); // https://developers.google.com/admin-sdk/directory/v1/guides/search-groups

                    Groups grps = GoogleConnector.ExecuteRequest(request, MAX_RETRIES, 2000, _importRule, "");

                    if (grps != null && grps.GroupsValue != null && grps.GroupsValue.Count > 0)
                    {
                        groupKey = grps.GroupsValue[0].Id;
                        _importRule.Logger.LogInformation("Found " + groupKey + " as the ID of group " + _groupName, MqEventLog.EventLogLevel.VerboseDebugMessage);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation("Did not find the specified Google group: " + _groupName, MqEventLog.EventLogLevel.SimpleScreenMessage);
                        MqEventLog.LogError("Did not find the specified Google group: " + _groupName, MqEventLog.EventLogLevel.SimpleScreenMessage);
                        // Logs every group's name, email and ID so the configured name can be
                        // compared with what the tenant holds.
                        LogAllGroups(_gdirectorySvc, _importRule);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return groupKey;
        }

        /// <summary>
        /// Pages through all of the tenant's groups and logs one "name,email,id" line per group,
        /// together with the total count. It stops at the first null or empty page, including when
        /// a request gives up after its retries.
        /// </summary>
        public static void LogAllGroups(DirectoryService gdirectorySvc, MqCenCore.ImportRule importRule)
        {
            string names = "";
            int groupCount = 0;
            try
            {
                GroupsResource.ListRequest request = gdirectorySvc.Groups.List();
                request.Customer = importRule.TenantID;
                var grps = GoogleConnector.ExecuteRequest(request, MAX_RETRIES, 2000, importRule, request.PageToken);

                while (grps != null && grps.GroupsValue != null && grps.GroupsValue.Count > 0)
                {
                    foreach(var grp in grps.GroupsValue)
                    {
                        names += grp.Name + "," + grp.Email + "," + grp.Id + "\n";
                        groupCount++;
                    }
                    if (!string.IsNullOrEmpty(grps.NextPageToken))
                    {
                        request.PageToken = grps.NextPageToken;
                        grps = GoogleConnector.ExecuteRequest(request, MAX_RETRIES, 2000, importRule, request.PageToken);
                    }
                    else
                    {
                        grps = null;
                    }
                }

                importRule.Logger.LogInformation("All groups found (" + groupCount + "):\n" + names, MqEventLog.EventLogLevel.SimpleScreenMessage);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
