using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CensusCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The census session as the services and the web app use it: the core session with trusted logon, the
    /// census's projects and its settings.
    /// </summary>
    public partial class MqCensusSessionCore : CensusSessionCore
    {
        /// <summary>Opens a session without the user's password: the user must exist in the users store.</summary>
        public bool OpenTrustedSession(string sUser, string sCenSessionFile, string sTrustedKey)
        {
            try
            {
                CMqCensusSession oSession = new CMqCensusSessionClass();
                oSession.Authenticate = false;
                ActualSession = oSession;
                object oSessionFile = sCenSessionFile;
                string sProfile = "";
                MqEventLog.LogInformation("MqCensusSessionCore.OpenTrustedSession Username - " + sUser, MqEventLog.EventLogLevel.DebugHigh);
                return oSession.OpenSession(ref sUser, ref sTrustedKey, ref oSessionFile, ref sProfile);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>Closes the session; a session that never opened is left as it is.</summary>
        public new void CloseSession()
        {
            if (ActualSession != null)
            {
                base.CloseSession();
            }
        }

        public VNProjectCollection Projects
        {
            get { return new VNProjectCollection(this); }
        }

        public ConfigurationItemManager Settings
        {
            get { return new ConfigurationItemManager(this); }
        }

        public ImportRuleManager ImportRules
        {
            get { return new ImportRuleManager(this); }
        }

        public VNLocationCollection Locations
        {
            get { return new VNLocationCollection(this); }
        }

        public OrganizationCollection Organizations
        {
            get { return new OrganizationCollection(this); }
        }

        /// <summary>The census's configuration store (tCAR); records are kept in their projects' stores.</summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType eType)
        {
            return LicensesDataStore;
        }

        /// <summary>Nothing is pending: every change is written to its store as it is made.</summary>
        public void Save()
        {
        }

        /// <summary>Opens the census's project made from the template (null when it has none) as the current project.</summary>
        public VNProject OpenProject(VNProject.ProjTemplate eTemplate)
        {
            VNProject oProject = Projects.Get(eTemplate);
            CurrentProject = oProject ?? CurrentProject;
            return oProject;
        }

        public VNProject OpenProject(int iProjectID)
        {
            VNProject oProject = OpenVNProject(iProjectID);
            CurrentProject = oProject;
            return oProject;
        }

        internal VNProject OpenVNProject(int iProjectID)
        {
            object oID = iProjectID;
            bool bServerFiles = true;
            return new VNProject(CenSessionApp.OpenProject(ref oID, ref bServerFiles), this);
        }

        internal VNDataStore LicensesDataStore
        {
            get { return new VNDataStore(MqCenUtilsNET.MqCenUtils.GetDataStore(CenSessionApp.DataStores, cenDataStoreType.cenLicenses)); }
        }
    }

    /// <summary>The census's projects, as listed in the licences store when it is read.</summary>
    public partial class VNProjectCollection : IEnumerable
    {
        private readonly MqCensusSessionCore m_oSession;
        private readonly List<DataRow> m_lstRows;

        internal VNProjectCollection(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
            m_lstRows = oSession.LicensesDataStore.ExecuteQuery("SELECT [nID], [nTemplateID] FROM [tblProjects] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().ToList();
        }

        /// <summary>The project made from the template, or null when the census has none.</summary>
        public VNProject Get(VNProject.ProjTemplate eTemplate)
        {
            DataRow oRow = m_lstRows.FirstOrDefault(r => Convert.ToInt32(r["nTemplateID"]) == (int)eTemplate);
            return oRow == null ? null : m_oSession.OpenVNProject(Convert.ToInt32(oRow["nID"]));
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.Users);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (DataRow oRow in m_lstRows)
            {
                yield return m_oSession.OpenVNProject(Convert.ToInt32(oRow["nID"]));
            }
        }
    }
}
