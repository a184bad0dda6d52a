/*
 * Turns message UIDs into MqEMail objects. GetEmailsFromUIDs creates a fresh MailMan, then walks
 * the UIDs in order. It sends each UID through GetEmail, which gets the raw Chilkat Email from
 * FetchAEmail and converts it with MqEMail.Load. FetchAEmail reads from the passed Imap when there
 * is one, and from the MailMan otherwise. Messages that cannot be fetched or loaded are dropped,
 * so the result can be shorter than the UID list. Errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using Chilkat;
using MqRulesNET;
using MqCenCore;
using MqUtilsNET;
using VNMSOffice;

namespace MqMailCheck
{
    class ChilkatHelper
    {
        /// <summary>
        /// Replaced on every InitializeChilkatManager call. FetchAEmail reads it only when no Imap
        /// is given, so that method must have run first.
        /// </summary>
        private Chilkat.MailMan _chilkatMailManager;

        private MqMailIntegration _mailIntegration;

        public ChilkatHelper(MqMailIntegration mailIntegration)
        {
            _mailIntegration = mailIntegration;
        }

        /// <summary>
        /// Processes a list of message UIDs into e-mail messages
        /// </summary>
        /// <param name="messageUIDList">The uid list.</param>
        /// <returns>List of e-mail messages from the UIDs.</returns>
        public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Imap imap, MailIntegrationParameters integrParams)
        {
            List<MqEMail> emails = new List<MqEMail>();
            try {
                if (messageUIDList != null) {
                    // A null list skips this, but an empty list still creates a manager.
                    InitializeChilkatManager();
                    // 1-based position used only in the progress log, e.g. "Processing message 3
                    // of 10".
                    int i = 1;
                    foreach(string uid in messageUIDList) {
                        MqEventLog.LogInformation("Processing message " + i.ToString() + " of " + messageUIDList.Count.ToString() + " with UID: " + uid);
                        MqEMail email = GetEmail(uid, imap, integrParams);
                        if (email != null) {
                            emails.Add(email);
                        }
                        i++;
                    }
                }
            } catch(Exception ex) {
                // An exception stops the loop, but the messages collected so far are still
                // returned.
                MqEventLog.LogError(ex);
            }
            return emails;
        }
        
        /// <summary>
        /// Returns null when the message cannot be fetched or Load fails; outside debug mode a failed
        /// Load also marks the UID as failed.
        /// </summary>
        private MqEMail GetEmail(String messageUID, Imap imap, MailIntegrationParameters integrParams) {
            MqEMail ret = null;
            try {
                Email email = null;
                email = FetchAEmail(imap, messageUID);
                if (email != null) {
                    ret = new MqEMail();
                    // The third argument tells Load whether the message came through Imap.
                    if (!ret.Load(email, _mailIntegration.Project, imap != null, integrParams.UseTidyDLL)) {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.");
                        if (_mailIntegration != null && !integrParams.Debug) {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                        ret = null;
                    }
                }
            } catch (Exception e) {
                // An exception leaves ret null, so the caller skips this UID.
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + e.Message);
            }
            return ret;
        }
        
        private Email FetchAEmail(Imap imap, String messageUID) {
            Email email = null;
            if (imap != null) {
                UInt32 uid;
                // A UID that does not parse as an unsigned 32-bit number, such as "abc", leaves
                // email null and the message is skipped. The true argument marks the number as a
                // UID, not a sequence number.
                if (UInt32.TryParse(messageUID, out uid)) {
                    email = imap.FetchSingle(uid, true);
                    if (!imap.LastMethodSuccess) {
                        MqEventLog.LogError(imap.LastErrorText);
                    }
                }
            } else {
                email = _chilkatMailManager.FetchEmail(messageUID);
            }
            return email;
        }
       
        internal MailMan InitializeChilkatManager()
        {
            try
            {
                _chilkatMailManager = new Chilkat.MailMan();

                // Unlock the component
                _chilkatMailManager.UnlockComponent(MqChilkat.UNLOCK_CODE);
            }
            catch (Exception excep)
            {
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + 
                    "Additional Info: " + excep.Message);
            }
            // If construction threw, the field still holds its earlier value.
            return _chilkatMailManager;
        }
    }
}
