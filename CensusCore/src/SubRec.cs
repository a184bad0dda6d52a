/*
 * Represents one sub-record, identified by its base record ID and its own ID, and forwards add,
 * delete and copy calls to a CMqSubRecord set up for one sub-record field.
 */
using MqCenInt;
using ADODB;
using VNDBUtils;
using MqUtilsNET;
using CensusCore;
using MqCenX20;

namespace CensusCore
{
    class SubRec
    {
        private int m_iBaseRecID;
        private int m_iID;
        private CMqSubRecord m_oSubRec;

        public SubRec(IMqCenApp objCenApp, MqDBTools404.CMqField oSubRecField, int iBaseRecID, int iID)
        {
            m_iBaseRecID = iBaseRecID;
            m_iID = iID;

            m_oSubRec = new CMqSubRecord();
            // Init is given the application's current project, its fields and its authenticator as
            // security context, so the sub-record works against the project that is current when
            // this constructor runs.
            m_oSubRec.Init(m_iBaseRecID, 
                            oSubRecField, 
                            objCenApp, 
                            objCenApp.CurrentProject, 
                            objCenApp.CurrentProject.Fields, 
                            (MqCenInt.IMqSecurityContext)objCenApp.Authenticator);
        }

        public int BaseRecordID
        {
            get
            {
                return m_iBaseRecID;
            }
        }        
        public int ID
        {
            get
            {
                return m_iID;
            }
        }

        public int Add(string sRecInfo)
        {
            return m_oSubRec.Add(sRecInfo);
        }
        public bool Delete()
        {
            return m_oSubRec.DELETE(m_iID);
        }
        /// <summary>
        /// Copies this sub-record, by its own ID, under iNewBaseRecID and returns the helper's
        /// integer result.
        /// </summary>
        public int Copy(int iNewBaseRecID)
        {
            return ((MqCenInt.IMqSubRecord)m_oSubRec).Copy(iNewBaseRecID, m_iID);
        }
    }
}
