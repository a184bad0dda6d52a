using System.Linq;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>The census's user accounts (the users project's records that are not organizations), found by a key.</summary>
    public partial class UserAccountCollection
    {
        public UserAccount FirstWithExternalID(string sKey)
        {
            return First(sKey, UserAccount.DtsFields.ExternalID);
        }

        public UserAccount FirstWithEmail(string sKey)
        {
            return First(sKey, UserAccount.DtsFields.Email);
        }

        public UserAccount FirstWithLogonName(string sKey)
        {
            return First(sKey, UserAccount.DtsFields.LogonName);
        }

        /// <summary>The first account whose external ID, PowerSchool ID, e-mail or logon name is the key, or null.</summary>
        public UserAccount FirstWithAnyKey(string sKey)
        {
            return First(sKey, UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.ExternalID_PowerSchool, UserAccount.DtsFields.Email, UserAccount.DtsFields.LogonName);
        }

        /// <summary>The first account whose value of one of the fields is the key (ignoring case), or null; null for an empty key.</summary>
        private UserAccount First(string sKey, params DeclaredDtsField[] aFields)
        {
            if (string.IsNullOrEmpty(sKey))
            {
                return null;
            }
            string sWhere = string.Join(" OR ", aFields.Select(f => "[" + f.Name + "] = ? COLLATE NOCASE"));
            int iID = m_oSession.Projects.GetUsersProject().Records.FirstID("IFNULL([Category], 0) <> ? AND (" + sWhere + ")",
                new object[] { (int)UserAccount.CategoryEnum.Organization }.Concat(aFields.Select(f => (object)sKey)).ToArray());
            return iID == 0 ? null : new UserAccount(m_oSession, iID);
        }
    }
}
