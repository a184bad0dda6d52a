using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public partial class ImportRule
    {
        private MappedGroupCollection m_oMappedGroups;

        /// <summary>The rule's group mapping: the rows of tblGroupMap_ImpRule for the rule.</summary>
        public MappedGroupCollection MappedGroups
        {
            get
            {
                if (m_oMappedGroups == null)
                {
                    DataTable oRows = m_oSession.DataStore(VNDataStore.DataStoreType.tCAR).ExecuteQuery("SELECT [tExternalGroup], [tInternalGroup] FROM [tblGroupMap_ImpRule] WHERE [nID] = ?", ID).Tables[0];
                    m_oMappedGroups = new MappedGroupCollection(oRows.Rows.Cast<DataRow>().Select(r => new MappedEntity { ExternalName = Convert.ToString(r[0]), InternalName = Convert.ToString(r[1]) }).ToList());
                }
                return m_oMappedGroups;
            }
        }
    }

    /// <summary>A group of the source (a Google OU when its name is a path, "/..."), and the local group its users are put in.</summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; }
        public string InternalName { get; set; }
    }

    public class MappedGroupCollection
    {
        public MappedGroupCollection(List<MappedEntity> lstGroups)
        {
            List = lstGroups;
        }

        public List<MappedEntity> List { get; private set; }

        /// <summary>The mapped Google OUs (the external names that are paths).</summary>
        public IEnumerable<string> GetExternalOUs()
        {
            return List.Where(g => g.ExternalName.StartsWith("/")).Select(g => g.ExternalName).Distinct().ToList();
        }

        /// <summary>The mapped source groups that are not OUs.</summary>
        public IEnumerable<string> GetExternalGroups()
        {
            return List.Where(g => !g.ExternalName.StartsWith("/")).Select(g => g.ExternalName).Distinct().ToList();
        }

        public bool AllExternalGroupsAreOUs()
        {
            return List.All(g => g.ExternalName.StartsWith("/"));
        }

        /// <summary>The local groups of these source groups, separated by ";" ("" for none or null).</summary>
        public string GetGroupsListFromExtGroups(List<string> lstExternalGroups)
        {
            return Join(List.Where(g => lstExternalGroups != null && lstExternalGroups.Contains(g.ExternalName, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>The local groups of the mapped OUs that hold the OU (it or one of its parents), separated by ";".</summary>
        public string GetGroupsListFromOU(string sOU)
        {
            string sPath = "/" + (sOU ?? "").Trim('/') + "/";
            return Join(List.Where(g => g.ExternalName.StartsWith("/") && sPath.StartsWith(g.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }

        private static string Join(IEnumerable<MappedEntity> oGroups)
        {
            return string.Join(";", oGroups.Select(g => g.InternalName).Distinct());
        }
    }
}
