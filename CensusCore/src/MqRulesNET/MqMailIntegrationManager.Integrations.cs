/*
 * Loads the project's tblMailIntegrations rows from its cenDat store and wraps each in an
 * MqMailIntegration bound to the project. The two-argument constructor sets up both the CenX20 app
 * and project used for templates and SMTP, and the VNProject that every query here runs through,
 * so these lookups need that constructor.
 */
using System.Data;
using System.Linq;
using MqCenCore;
using MqDBTools404;

namespace MqRulesNET
{
    /// <summary>The project's mail integrations: the mailboxes whose mail becomes the project's records.</summary>
    public partial class MqMailIntegrationManager
    {
        private VNProject m_oVNProject;

        public MqMailIntegrationManager(MqCensusSessionCore oSession, VNProject oProject)
        {
            Initialize(oSession.CenSessionApp, oProject.MqProject);
            m_oVNProject = oProject;
        }

        public object GetMailIntegrations()
        {
            // The collection keys integrations by nID, so two rows with the same nID would make it
            // throw.
            return new MqMailIntegrationCollection(Load("SELECT * FROM [tblMailIntegrations] ORDER BY [nID]").Select(r => new MqMailIntegration(m_oVNProject, r)));
        }

        /// <summary>The integration of the e-mail address, or null when the project has none.</summary>
        public MqMailIntegration GetMailIntegration(string sEMailAddress)
        {
            // If several integrations share the address, only the first row returned is used.
            DataRow oRow = Load("SELECT * FROM [tblMailIntegrations] WHERE [tEMailAddress] = ?", sEMailAddress).FirstOrDefault();
            return oRow == null ? null : new MqMailIntegration(m_oVNProject, oRow);
        }

        private DataRow[] Load(string sSQL, params object[] aValues)
        {
            return m_oVNProject.ExecuteQuery(sSQL, cenDataStoreType.cenDat, aValues).Tables[0].Rows.Cast<DataRow>().ToArray();
        }
    }
}
