using System;
using MqCenCore;
using MqUtilsNET;

namespace VNMSOffice
{
    /// <summary>
    /// An e-mail as the mail integration handles it: what a record is made of, taken from a fetched Chilkat mail.
    /// </summary>
    public class MqEMail
    {
        public uint UID { get; private set; }
        public string Subject { get; private set; }
        public string From { get; private set; }
        public DateTime ReceivedDate { get; private set; }
        public string Body { get; private set; }

        /// <summary>Takes the mail's UID, subject, sender, date and body; false when the mail could not be read.</summary>
        public bool Load(Chilkat.Email oEmail, VNProject oProject, bool bFetchedOverImap, bool bUseTidyDll)
        {
            try
            {
                UID = oEmail.ImapUid;
                Subject = oEmail.Subject;
                From = oEmail.From;
                ReceivedDate = oEmail.EmailDate;
                Body = oEmail.Body;
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }

    public static class MqChilkat
    {
        /// <summary>The mail component's licence code: the real one is not in this tree (see README).</summary>
        public const string UNLOCK_CODE = "CHILKAT_UNLOCK_CODE_PLACEHOLDER";
    }
}
