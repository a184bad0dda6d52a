using System;
using System.Data;
using System.IO;
using CensusCore;
using MqCenX20;
using MqDBTools404;

namespace MqCenCore
{
    /// <summary>
    /// An opened project, as the services and the web app use it.
    /// </summary>
    public class VNProject : ProjectManager
    {
        /// <summary>The template a project is made from; the value is its nTemplateID in tblProjects.</summary>
        public enum ProjTemplate
        {
            dts = 4,
            Users = 8
        }

        /// <summary>A feature a project has when tblProjectFeatures names it for the project.</summary>
        public enum ProjectFeature
        {
            hires
        }

        private readonly MqCensusSessionCore m_oSession;

        public VNProject(CMqProject oProject, MqCensusSessionCore oSession) : base(oProject, oSession)
        {
            m_oSession = oSession;
        }

        public int ID
        {
            get { return MqProject.ProjectID; }
        }

        public string Name
        {
            get { return MqProject.Name; }
        }

        public MqCensusSessionCore Session
        {
            get { return m_oSession; }
        }

        public VNRecordManager Records
        {
            get { return new VNRecordManager(this); }
        }

        public bool SupportsFeature(ProjectFeature eFeature)
        {
            return m_oSession.LicensesDataStore.ExecuteScalar("SELECT 1 FROM [tblProjectFeatures] WHERE [nProjectID] = ? AND [tFeature] = ?", ID, eFeature.ToString()) != null;
        }

        /// <summary>The folder where the project's files are downloaded for work, beside its data store.</summary>
        public string DataFilesTempLocation
        {
            get
            {
                string sDatFile = DataStores.Item(cenDataStoreType.cenDat).FilePath;
                return Path.Combine(Path.GetDirectoryName(sDatFile), "Files_" + ID, ".temp");
            }
        }
    }

    /// <summary>The records of a project (its tblDts rows).</summary>
    public class VNRecordManager
    {
        private readonly VNProject m_oProject;

        internal VNRecordManager(VNProject oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>The record, or null when the project has none with that ID. All its fields are read either way.</summary>
        public DtsRecord GetRecord(int id, bool autoGetNonSysFields = true)
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT * FROM [tblDts] WHERE [nID] = ?", cenDataStoreType.cenDat, id).Tables[0];
            return oRows.Rows.Count == 0 ? null : new DtsRecord(m_oProject, oRows.Rows[0]);
        }
    }
}
