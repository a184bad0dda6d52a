/*
 * Wraps a project object and the session it was opened in, exposing the project, its data stores
 * and its field list, and closing the project when asked. The DtsRecords and Fields wrappers are
 * built on first access and then kept, so every caller of one ProjectManager shares the same
 * wrapper instance.
 */
using MqCenInt;
using MqCenX20;
using MqDBTools404;
using VNDBUtils;

namespace CensusCore
{
    public partial class ProjectManager
    {
        MqCenX20.CMqProject m_oProject;
        CensusSessionCore m_oCenSession;
        DtsRecords m_oDtsRecs;

        public ProjectManager(MqCenX20.CMqProject oProject, CensusSessionCore oCenSession)
        {
            m_oProject = oProject;
            m_oCenSession = oCenSession;
        }
        public MqCenX20.CMqProject MqProject
        {
            get 
            {
                return m_oProject;
            }
        }
        public void Close()
        {
            m_oProject.CloseProject();
        }
        public MqDBTools404.CMqDataStoreCollection DataStores
        {
            get 
            {
                return m_oProject.GetAllDataStores();
            }
        }
        public DtsRecords DtsRecords
        {
            get
            {
                // Built on the first read from the session's ActualSession cast to IMqCenApp, with
                // this manager as its owner; later reads return the same object.
                if (m_oDtsRecs == null)
                {
                    m_oDtsRecs = new DtsRecords((MqCenX20.IMqCenApp)m_oCenSession.ActualSession, this);
                }

                return m_oDtsRecs;
            }
        }
        public VNDBUtils.VNFieldCollection Fields
        {
            get
            {
                // Wraps the project's Fields once; changes to the project's fields after the first
                // read are seen only through this cached wrapper.
                if (m_oFields == null)
                {
                    m_oFields = new VNDBUtils.VNFieldCollection(this.MqProject.Fields);
                }

                return m_oFields;
            }
        }
    }
}
