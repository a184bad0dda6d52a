/*
 * Declares a COM-visible contract for attachments under a parent id. InitCOM binds it to an
 * application, project and main attachments field. Add, Remove and Exists report their outcome as
 * bool, and GetListXML renders the list from a template path.
 */
using System;
using System.Runtime.InteropServices;
using MqDBTools404;
using MqCenX20;

namespace CensusCore.Interfaces
{
    [Guid("ED5F38C4-EEE1-450C-863B-9D46359A7312")]
    public interface IVNDtsAttachments
    {
        void InitCOM(IMqCenApp oCenApp, CMqProject oProject, CMqField oMainAttachmentsFld);
        bool Add(Attachment oAttachmentToAdd);
        bool Remove(int iAttachmentID);
        string GetListXML(string xmlTemplatePath);
        bool Exists(Attachment oAttachment);
        /// <summary>
        /// This property is write-only, so callers cannot read the root back through the interface.
        /// </summary>
        string UploadedFilesRoot { set;}
        int ParentID { get; set; }
        string UploadPath { get; }
    }
}
