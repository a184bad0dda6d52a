/*
 * Manages the attachment rows that belong to one parent record. Add and Remove build a fresh
 * sub-record helper for the current ParentID and attachments field on each call, while Exists
 * queries the field's table directly through the project's data connection. All state comes from
 * Initialize, which runs either from the three-argument constructor or from InitCOM; the
 * parameterless constructor leaves the session, project and field null, so InitCOM must run before
 * anything else. ParentID should be set before Add, Remove, Exists or UploadPath, since each folds
 * it into a sub-record, query or folder path. The attachment category is parsed from the field's
 * Where text, stamped on new rows and used as a filter by Exists.
 */
using ADODB;
using CensusCore.Interfaces;
using MqCenInt;
using MqCenUtilsNET;
using MqCenUtils = MqCenUtilsNET.MqCenUtils;
using MqCenX20;
using MqDBTools404;
using MqSQL10;
using MqUtilsNET;
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;

namespace CensusCore
{
    [Guid("8C8D6E5D-ECB3-46BD-A052-260871D0D8D3")]
    public partial class DtsAttachments : IVNDtsAttachments
    {
        /// <summary>
        /// ID of the record whose attachments are handled; it stays 0 until ParentID is set.
        /// </summary>
        private int m_iParentID;

        public int ParentID
        {
            get { return m_iParentID; }
            set { m_iParentID = value; }
        }

        private CensusSessionCore m_oVNCenApp;
        private ProjectManager m_oVNProject;
        private CMqField m_oMainAttachmentsFld;
        /// <summary>
        /// Root folder for UploadPath, set only through the write-only UploadedFilesRoot; while it
        /// is empty, Path.Combine returns just the relative folder.
        /// </summary>
        private string m_strUploadedFilesRoot = "";

        public DtsAttachments(CensusSessionCore oVNCenApp, ProjectManager oVNProject, CMqField oMainAttachmentsFld)
        {
            Initialize(oVNCenApp, oVNProject, oMainAttachmentsFld);
        }
        /// <summary>
        /// Leaves every dependency null, so InitCOM must be called before use.
        /// </summary>
        public DtsAttachments() { }
        private void Initialize(CensusSessionCore oVNCenApp, ProjectManager oVNProject, CMqField oMainAttachmentsFld)
        {
            m_oVNCenApp = oVNCenApp;
            m_oVNProject = oVNProject;
            m_oMainAttachmentsFld = oMainAttachmentsFld;
        }

        /// <summary>
        /// COM entry point: it wraps the raw session once and gives that same wrapper to the new
        /// ProjectManager, so both share one session.
        /// </summary>
        public void InitCOM(MqCenX20.IMqCenApp oCenApp, MqCenX20.CMqProject oProject, CMqField oMainAttachmentsFld)
        {
            CensusSessionCore oVNCenApp = new CensusSessionCore(oCenApp);
            ProjectManager oVNProject = new ProjectManager(oProject, oVNCenApp);
            Initialize(oVNCenApp, oVNProject, oMainAttachmentsFld);
        }

        public string UploadedFilesRoot
        {
            set { m_strUploadedFilesRoot = value; }
        }

        /// <summary>
        /// Insert a new attachments row for the associated project record ID. Must perform set ParentID property before calling this function.
        /// </summary>
        public bool Add(Attachment oAttachmentToAdd)
        {
            try
            {
                bool bOk = false;
                MqCenX20.CMqSubRecord oMainAttachments = new MqCenX20.CMqSubRecord();
                MqEventLog.LogInformation("Adding attachment to parent " + m_iParentID.ToString(), MqEventLog.EventLogLevel.High);

                MqCenX20.IMqCenApp oActualCenApp = (MqCenX20.IMqCenApp)m_oVNCenApp.ActualSession;
                // The sub-record is bound to the parent ID, the attachments field and the
                // project's field list, with the authenticator taken from the unwrapped COM
                // session.
                oMainAttachments.Init(m_iParentID, m_oMainAttachmentsFld, oActualCenApp, m_oVNProject.MqProject, m_oVNProject.MqProject.Fields, oActualCenApp.Authenticator);

                // Category and timestamp overwrite whatever the caller set, so that Exists later
                // finds the row under the same category; the attachment then serialises itself
                // into the suffix handed to the sub-record.
                oAttachmentToAdd.Category = GetAttachmentCategory();
                oAttachmentToAdd.AddedDate = DateTime.Now;
                string sSuffix = oAttachmentToAdd.GetQueryString();

                // Only a positive return from the sub-record's Add counts as success; zero or a
                // negative value is logged at low level and gives false.
                if (oMainAttachments.Add(sSuffix) > 0)
                {
                    bOk = true;
                }
                else
                {
                    MqEventLog.LogInformation("No attachment was added to " + m_iParentID.ToString(), MqEventLog.EventLogLevel.Low);
                }
                return bOk;

            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false rather than thrown, as in Remove,
                // Exists and GetListXML.
                MqEventLog.LogError(ex);
                return false;
            }
        }


        public bool Remove(int iAttachmentID)
        {
            try
            {
                bool bOk = false;
                MqEventLog.LogInformation("Removing attachment " + iAttachmentID + " from parent " + m_iParentID.ToString(), MqEventLog.EventLogLevel.High);
                MqCenX20.CMqSubRecord oMainAttachments = new MqCenX20.CMqSubRecord();
                MqCenX20.IMqCenApp oActualCenApp = (MqCenX20.IMqCenApp)m_oVNCenApp.ActualSession;
                oMainAttachments.Init(m_iParentID, m_oMainAttachmentsFld, oActualCenApp, m_oVNProject.MqProject, m_oVNProject.MqProject.Fields, oActualCenApp.Authenticator);
                // The boolean from DELETE becomes the result; a false is logged but not raised.
                if (oMainAttachments.DELETE(iAttachmentID))
                {
                    bOk = true; 
                }
                else
                {
                    MqEventLog.LogInformation("Attachment " + iAttachmentID + " was not deleted from " + m_iParentID.ToString(), MqEventLog.EventLogLevel.High); 
                }
                return bOk;

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public bool Exists(Attachment objAttachment)
        {
            try
            {
                // Build the lookup query
                string sSQL = "SELECT * FROM [" + m_oMainAttachmentsFld.TableName + "] WHERE nID=" + m_iParentID + " AND nCategory=" + GetAttachmentCategory() + " AND tAttachments='" + objAttachment.Name.Replace("'", "''") + "' AND nSource=" + (int)objAttachment.Source;
                // The query above must match parent ID, category, exact name and source all at
                // once, with single quotes in the name doubled; a row that differs in any one of
                // these does not count.
                bool bFound = false;
                object oRecordsAffected;
                MqEventLog.LogInformation("Check exists with " + sSQL, MqEventLog.EventLogLevel.High);
                Recordset rs = m_oVNProject.DataStores.GetDatConnection().Execute(sSQL, out oRecordsAffected, (int)cenRecordsetOptionEnum.cenAsyncFetchNonBlocking);

                // Only whether the first fetch lands past the end matters; no field of the row is
                // read.
                if (!rs.EOF)
                {
                    bFound = true;
                }
                // The recordset is closed before returning, so the connection is not left holding
                // it.
                MqCenUtils.CloseRecordsetADO(rs);
                MqEventLog.LogInformation("Return " + bFound.ToString(), MqEventLog.EventLogLevel.High);
                return bFound;

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        // Returns an XML list of attachments
        public string GetListXML(string xmlTemplatePath)
        {
            try
            {
                CMqSQLFieldCol oSQLFld = null;
                var dtbl = GetListDataTable(ref oSQLFld);

                // Open the XML template
                if (m_strXMLPath != xmlTemplatePath)
                {
                    // The template is read again only when the path differs from the cached
                    // m_strXMLPath, so repeated calls with the same path reuse m_strXMLContent
                    // even if the file has changed on disk.
                    using (StreamReader objReader = new StreamReader(xmlTemplatePath))
                    {
                        m_strXMLContent = objReader.ReadToEnd();
                    }
                    m_strXMLPath = xmlTemplatePath;
                }

                // The converter also receives the path, but the template text passed to
                // GenerateXML comes from the cache.
                DataTableToXML objDataTableToXML = new DataTableToXML(xmlTemplatePath, m_oVNProject);

                return objDataTableToXML.GenerateXML(dtbl, oSQLFld, m_strXMLContent);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Any failure in the table load, file read or conversion gives an empty string.
                return "";
            }
        }

        /// <summary>
        /// Path and text of the last template read by GetListXML; both start empty, so the first
        /// call always reads the file.
        /// </summary>
        private string m_strXMLPath = "";
        private string m_strXMLContent = "";

        /// <summary>
        /// Builds a relative ViewFile.asp link from the file name, the upload folder and the
        /// project ID, each escaped as URI data; for file a b.txt, caption Docs and parent 12 this
        /// gives FN=a%20b.txt&amp;FP=Docs%5C12.
        /// </summary>
        private string FormatUploadURL(string sFile, string sURL)
        {
            return "ViewFile.asp?FN=" + Uri.EscapeDataString(sFile) + "&FP=" + Uri.EscapeDataString(GetUploadFolder()) + "&Proj=" + Uri.EscapeDataString(m_oVNProject.MqProject.ProjectID.ToString());
        }

        /// <summary>
        /// Uses the field's original caption with forbidden characters replaced, then a backslash
        /// and ParentID; for example, caption Site/Docs with parent 7 gives Site_Docs\7.
        /// </summary>
        private string GetUploadFolder()
        {
            return EscapeFolderName(m_oMainAttachmentsFld.OriginalFieldCaption) + "\\" + ParentID;
        }

        public string UploadPath
        {
            // With root C:\Up, caption Docs and parent 12, this gives C:\Up\Docs\12.
            get { return Path.Combine(m_strUploadedFilesRoot, GetUploadFolder()); }
        }

        private string EscapeFolderName(string strFolderName)
        {
            // Each of the nine characters Windows forbids in file names becomes an underscore; all
            // other characters, including leading or trailing spaces, pass through unchanged.
            string[] sInvalidFolderChars = { "\\", "/", ":", "*", @"?", "\"", "<", ">", "|" };
            for (int i = 0; i < sInvalidFolderChars.Length; i++)
            {
                strFolderName = strFolderName.Replace(sInvalidFolderChars[i], "_");
            }

            return strFolderName;
        }
        private int GetAttachmentCategory()
        {
            int iCat = 0;
            // An empty Where leaves the category at 0, and text that does not parse as an integer
            // also gives 0, because TryParse sets iCat to 0 on failure; a Where of "3" gives 3.
            if (m_oMainAttachmentsFld.Where != "")
            {
                int.TryParse(m_oMainAttachmentsFld.Where, out iCat);
            }
            return iCat;
        }
    }
}
