using System.Linq;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        public UserAccountCollection UserAccounts
        {
            get { return new UserAccountCollection(this); }
        }
    }

    /// <summary>The accounts of the users project.</summary>
    public partial class UserAccountCollection
    {
        private readonly MqCensusSessionCore m_oSession;

        public UserAccountCollection(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>The first account whose columns have the values given as column, value pairs; null when none has.</summary>
        public UserAccount FindFirst(params object[] aColumnValues)
        {
            string sWhere = string.Join(" AND ", Enumerable.Range(0, aColumnValues.Length / 2).Select(i => "[" + aColumnValues[2 * i] + "] = ?"));
            object[] aValues = Enumerable.Range(0, aColumnValues.Length / 2).Select(i => aColumnValues[2 * i + 1]).ToArray();
            int iID = m_oSession.Projects.GetUsersProject().Records.FirstID(sWhere, aValues);
            return iID == 0 ? null : new UserAccount(m_oSession, iID);
        }
    }

    public class UserGroup
    {
        public string Name { get; private set; }

        /// <summary>The groups every census has; a user's groups are the names in its Groups field.</summary>
        public static class BuiltinGroups
        {
            public static readonly UserGroup Students = new UserGroup { Name = "Students" };
            public static readonly UserGroup Teachers = new UserGroup { Name = "Teachers" };
            public static readonly UserGroup Employees = new UserGroup { Name = "Employees" };
        }
    }

    public partial class OrganizationCollection
    {
        /// <summary>The organization whose PowerSchool ID is sUUID, or null.</summary>
        public OrganizationAccount FindWithExternalID_Powerschool(string sUUID)
        {
            UserAccount oFound = m_oSession.UserAccounts.FindFirst(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization, UserAccount.DtsFields.ExternalID_PowerSchool.Name, sUUID);
            return oFound == null ? null : new OrganizationAccount(m_oSession, oFound.ID);
        }
    }
}
