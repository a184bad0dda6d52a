using System;
using System.Globalization;

namespace MqCenCore
{
    public partial class UserAccount
    {
        /// <summary>The country of the account's location: the top level of its full name ("" when it has none).</summary>
        public string ResolveCountry()
        {
            VNLocation oLocation = DtsRec.Project.Session.Locations.Get(DtsRec.GetFieldValueL(DtsFields.Location));
            return oLocation == null ? "" : oLocation.FullName.Split('\\')[0];
        }
    }

    public partial class OrganizationCollection
    {
        /// <summary>The organization whose external ID (a Google customer ID) is sID, or null.</summary>
        public OrganizationAccount FindWithExternalID(string sID)
        {
            UserAccount oFound = m_oSession.UserAccounts.FindFirst(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization, UserAccount.DtsFields.ExternalID.Name, sID);
            return oFound == null ? null : new OrganizationAccount(m_oSession, oFound.ID);
        }

        /// <summary>The organization whose e-mail has the domain of the address, or null.</summary>
        public OrganizationAccount FindFromMemberEmail(string sEmail)
        {
            string sDomain = sEmail.Substring(sEmail.IndexOf('@') + 1);
            int iID = m_oSession.Projects.GetUsersProject().Records.FirstID("[Category] = ? AND [Email] LIKE ?", (int)UserAccount.CategoryEnum.Organization, "%@" + sDomain);
            return iID == 0 ? null : new OrganizationAccount(m_oSession, iID);
        }
    }

    public partial class VNLocationCollection
    {
        /// <summary>The English name of the country with the ISO code ("" for an unknown code).</summary>
        public static string GetCountryName(string sCountryCode)
        {
            try
            {
                return new RegionInfo(sCountryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }
}
