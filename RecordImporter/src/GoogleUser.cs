/*
 * Works out a Google user's mapped group names from the user's Google Groups and org unit, using
 * the rule's group mappings.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace RecordImporter
{
    class GoogleUser
    {
        /// <summary>
        /// Returns a semicolon-separated list, and an empty string when the OU or user ID is
        /// missing or an error occurs. Google Groups are fetched only when some mapped external
        /// group is not an OU. For example, a group mapping "A" plus an OU mapping "B" gives "A;B".
        /// The separator is added only when the first part is not empty.
        /// </summary>
        public string GetVZGroups(string userOU, string userGoogleID, ImportRule rule, string googleDomain, DirectoryService directorySvc)
        {
            string VZgroups = "";
            try
            {
                if(!string.IsNullOrEmpty(userOU) && !string.IsNullOrEmpty(userGoogleID))
                {
                    if (!rule.MappedGroups.AllExternalGroupsAreOUs())
                    {
                        //Get the groups this user is in based on the Google Groups.
                        VZgroups = rule.MappedGroups.GetGroupsListFromExtGroups(GetGoogleGroups(userGoogleID, googleDomain, directorySvc));
                    }
                    //Add mapped groups based on the user OU
                    if (VZgroups != "")
                    {
                        VZgroups += ";";
                    }
                    VZgroups += rule.MappedGroups.GetGroupsListFromOU(userOU);
                    MqEventLog.LogInformation("User " + userGoogleID + " should be mapped to the MITEVIO groups [" + VZgroups + "] ", MqEventLog.EventLogLevel.LogToServer);
                }
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VZgroups;
        }
        /// <summary>
        /// Reads only the single page that one Execute call returns. The result is null when the
        /// response has no group list or the call fails, and the collected log text is written in
        /// either case.
        /// </summary>
        public List<string> GetGoogleGroups(string userGoogleID, string googleDomain, DirectoryService directorySvc)
        {
            List<string> userGroups = null;
            string strLog = "Groups of user: " + userGoogleID;
            try
            {
                Google.Apis.Admin.Directory.directory_v1.GroupsResource.ListRequest request = directorySvc.Groups.List();
                request.Domain = googleDomain;
                request.UserKey = userGoogleID;

                IList<Google.Apis.Admin.Directory.directory_v1.Data.Group> groupsPage = request.Execute().GroupsValue;
                if (groupsPage != null)
                {
                    userGroups = new List<string>();
                    foreach (Google.Apis.Admin.Directory.directory_v1.Data.Group group in groupsPage)
                    {
                        userGroups.Add(group.Name);
                        strLog += "\n" + group.Name;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqUtilsNET.MqEventLog.LogInformation(strLog);
            return userGroups;
        }
    }
}
