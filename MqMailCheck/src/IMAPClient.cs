/*
 * Reads new messages from one integration's IMAP Inbox and passes them on for processing.
 * GetMessages connects through Initialize and logs in with the stored password or an OAuth access
 * token. It then searches from a start UID chosen by GetUIDToProcess or GetUIDOfTimestamp. The
 * resulting UIDs go to ChilkatHelper together with the same connected Imap, and the loaded emails
 * go to MailboxProcessor. Initialize creates the shared _imap, so it must run before any search or
 * fetch. QueryEmails repeats the connect and login for an explicit UID range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MqCenCore;
using Chilkat;
using MqRulesNET;
using MqUtilsNET;
using VNDBUtils;
using VNMSOffice;

namespace MqMailCheck {
    class IMAPClient {
        private MailIntegrationParameters _integrParams;
        private MqMailIntegration _integration;
        private MqCensusSessionCore _session;

        /// <summary>
        /// Replaced by each Initialize call. It is then reused by GetMessages, ChilkatHelper and
        /// QueryEmails until a finally block disconnects it.
        /// </summary>
        private Imap _imap;
        public readonly string MAILBOX = "Inbox";
       
        public const Int32 DEFAULT_PORT = 993;
        public const Int32 UNSECURE_PORT = 143;
        /// <summary>
        /// SASL mechanism that sends an access token in place of a password; it is set only when an
        /// OAuth record exists.
        /// </summary>
        public const string AUTH_METHOD = "XOAUTH2";

        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams) {
            _integration = integration;
            _integrParams = integrParams;
            _session = _integration.Project.Session;
        }

        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor) {
            try {                
                // Must come first, because it creates and connects _imap, which the helper below
                // reuses.
                List<string> newMessageUIDs = GetMessages();

                ChilkatHelper helper = new ChilkatHelper(_integration);
                // Passing _imap makes the helper fetch over this logged-in session instead of
                // through its own MailMan.
                List<MqEMail> newEmails = helper.GetEmailsFromUIDs(newMessageUIDs, false, true, _imap, _integrParams);

                if (newEmails != null) {
                    mailboxProcessor.ProcessEmails(newEmails, false, true);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            } finally {
                if (_imap != null) {
                    // Runs on success and failure alike, so the session opened in GetMessages is
                    // closed after the helper's fetches.
                    _imap.Disconnect();
                }
            }
        }
        
        private List<string> GetMessages() {
            List<String> list = new List<string>();
            int configurationItemId = _integration.ConfigurationItemID;

            try {
               
                // On a failed connect nothing is searched and the empty list is returned.
                bool success = Initialize(_integration, _integration.Project, _session);
                if(!success) {
                    MqEventLog.LogError("Error on Initialize:" + _imap.LastErrorText);
                    return list;
                }
                //This returns the dts value associated with invidual email
                DtsRecord dtsRecord = _session.Projects.Get(VNProject.ProjTemplate.dts).Records.GetRecord(configurationItemId, true);
                //AccessToken is the column where the secret code is stored
                if(dtsRecord == null) {
                    // Without a token record, login uses the integration's stored password.
                    MqEventLog.LogInformation("NO OAUTH For this Account:" + _integration.Name);
                    success = _imap.Login(_integration.Mailbox, _integration.Password);
                    
                }else {
                    // Only the OAuth path turns on verbose Chilkat logging.
                    _imap.VerboseLogging = true;
                    MqEventLog.LogInformation("Value of AccessToken: [hidden]");
                    _imap.AuthMethod = AUTH_METHOD;
                    // With XOAUTH2, the second Login argument is sent as the token read from the
                    // record's AccessToken field.
                    success = _imap.Login(_integration.Mailbox, dtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));

                }
                MqEventLog.LogInformation("Trying to log in to :" + _imap.ConnectedToHost);
                // A failed login or mailbox selection is only logged here. Execution continues to
                // the search, whose LastMethodSuccess check returns the empty list if that search
                // fails.
                if (!success) {
                    MqEventLog.LogError("IMAPClient.GetMessages Error from imap:" + _imap.LastErrorText);                    
                } else {
                    
                    MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");
                    success = _imap.SelectMailbox(MAILBOX);
                    if (success == false) {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                }
                
                MessageSet messages = null;
                // Computed even when the timestamp setting below replaces it.
                Int32 uidToProcess = GetUIDToProcess(_integration, _imap);
                
                // An explicit starting timestamp overrides the stored last UID. If no message
                // matches, the search starts at the mailbox's next UID.
                if(_integrParams.TimestampFirstEmailToProcess != DateTime.MinValue) {
                    uidToProcess = GetUIDOfTimestamp(_imap, _integrParams.TimestampFirstEmailToProcess);
                }
                // In IMAP, "n:*" runs from n to the highest UID, and a range is unordered. So when
                // n is past the highest UID, the highest message still matches. For example, if
                // 4521 is the newest and was last processed, "UID 4522:*" returns 4521, which the
                // loop below drops. The true argument makes Search return UIDs.
                messages = _imap.Search("UID " + uidToProcess + ":*", true);

                if (!_imap.LastMethodSuccess)
                {
                    // Only error text lacking that phrase is logged; either way the empty list is
                    // returned.
                    if (!_imap.LastErrorText.Contains("Component successfully unlocked using purchased unlock code."))
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                    return list;
                }
                
                if (messages != null) {
                    Int32 messageCount = messages.Count;

                    MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + messageCount + " new emails to process for mailbox " + _integration.Mailbox + " but will process a max of " + _integrParams.BundleSize, MqEventLog.EventLogLevel.Minimal);
                    
                    // Caps one run at BundleSize. For example, 120 matches with BundleSize 50
                    // examines only the first 50 ids. Any of those below the start are skipped,
                    // not replaced, so fewer than 50 may be returned.
                    if(messageCount > _integrParams.BundleSize)
                        messageCount = _integrParams.BundleSize;
                    
                    // Get the specific uids
                    for (int i = 0; i < messageCount; i++) {
                        // Sometimes, a UID below the start is returned again.  Don't add it again
                        if (messages.GetId(i) < uidToProcess) {
                            continue;
                        }
                        // Stored as strings; FetchAEmail parses them back to UInt32.
                        list.Add(messages.GetId(i).ToString());
                    }
                }
            } catch(Exception ex) {
                MqEventLog.LogError(ex);
            }
            return list;
        }
        
        /// <summary>
        /// Creates and configures a new Imap and connects, trying SSL on the configured port and
        /// then STARTTLS. It returns true when a connect succeeded.
        /// </summary>
        private bool Initialize(MqMailIntegration integration, VNProject project, MqCensusSessionCore session) {
            MqEventLog.LogInformation("Starting Initialize");
            bool ret = false;
            try {
                // AutoFix false keeps Ssl and Port exactly as set, instead of letting Chilkat
                // adjust them from the port number.
                _imap = new Imap() {
                    KeepSessionLog = true,
                    Ssl = true,
                    Port = integration.Port,
                    AutoFix = false
                };

                _imap.UnlockComponent(MqChilkat.UNLOCK_CODE);

                // PeekMode true fetches without setting the Seen flag, so debug runs or the
                // hold-attachments setting leave messages unread on the server.
                if (_integrParams.Debug || session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Trigger_holdAttachments) == YesNo.Values.Yes) {
                    _imap.PeekMode = true;
                } else {
                    _imap.PeekMode = false;
                }
                
                int configurationItemId = integration.ConfigurationItemID;
                DtsRecord dtsRecord = session.Projects.Get(VNProject.ProjTemplate.dts).Records.GetRecord(configurationItemId, false);

                if (dtsRecord != null) {
                    // Built only when an OAuth record exists; the instance itself is not stored.
                    new Oauth2(configurationItemId, session);
                }
                
                int connectTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.ImapConnectTimeout, project));
                // A value that resolves to 0 falls back to 15 seconds; the read timeout below
                // follows the same rule.
                if(connectTimeout == 0) {
                    connectTimeout = 15;
                }
                _imap.ConnectTimeout = connectTimeout; // seconds
                
                int readTimeout = MqCenUtils.IfNullL(session.Settings.GetPropertyValue(ConfigurationItemManager.Property.ImapReadTimeout, project)); 
                if(readTimeout == 0) {
                    readTimeout = 15;
                }
                
                _imap.ReadTimeout = readTimeout; // seconds

                //Set the Proxy Settings User Defined or User
                DtsRecord rec = session.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.ConfigurationItem_dts, 493); //493 is proxy Settings Setting
                if(rec != null) {
                    FieldValueCollection fieldVals = rec.GetFieldValues(new int[]{ConfigurationItem.DtsFields.Method.ID, 
                                                                                 ConfigurationItem.DtsFields.Domain.ID, 
                                                                                 ConfigurationItem.DtsFields.HostName.ID, 
                                                                                 ConfigurationItem.DtsFields.Port.ID, 
                                                                                 ConfigurationItem.DtsFields.Username.ID, 
                                                                                 ConfigurationItem.DtsFields.Password.ID
                                                                               });

                    // An empty auth method leaves the other proxy properties at the new Imap's
                    // defaults.
                    _imap.HttpProxyAuthMethod = fieldVals.Get(ConfigurationItem.DtsFields.Method).ValueS;
					
					if(!string.IsNullOrEmpty(_imap.HttpProxyAuthMethod)) {
                        _imap.HttpProxyDomain = fieldVals.Get(ConfigurationItem.DtsFields.Domain).ValueS;
                        _imap.HttpProxyHostname = fieldVals.Get(ConfigurationItem.DtsFields.HostName).ValueS;
                        _imap.HttpProxyPort = fieldVals.Get(ConfigurationItem.DtsFields.Port).ValueL;
                        _imap.HttpProxyUsername = fieldVals.Get(ConfigurationItem.DtsFields.Username).ValueS;
                        // The password is stored encrypted and decrypted only here.
                        _imap.HttpProxyPassword = MqCenUtils.Decrypt(fieldVals.Get(ConfigurationItem.DtsFields.Password).ValueS);
                    }
                }

                // Connect reports failure through its return value, which drives the fallback
                // below.
                ret = _imap.Connect(integration.Hostname);
                MqEventLog.LogInformation("ImapConnected to :" + integration.Hostname);

                //--Fall back to STARTTLS for imap servers that do not support SSL on the configured port
                
                if (ret == false) {
                    MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                    _imap.AutoFix = false;
                    // The second attempt uses the same port, connecting in plain text and
                    // upgrading with STARTTLS.
                    _imap.StartTls = true;
                    _imap.Ssl = false;
                    ret = _imap.Connect(integration.Hostname);
                }
                // Logged even when both connect attempts failed.
                MqEventLog.LogInformation("IMAPClient.Initialize IMAP is using a Connect timeout of '" + connectTimeout + 
                        "' as well as a Read timeout of '" + readTimeout + "'.");
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the first UID to search from. Normally that is last processed + 1. On the first
        /// run it is the first message on or after the integration timestamp, the mailbox's next
        /// UID if none is, or 1 if the lookup fails.
        /// </summary>
        private Int32 GetUIDToProcess(MqMailIntegration integration, Imap imap) {
            Int32 processUID = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);
            MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: " + processUID + 
                " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Minimal);
            // 0 means no message has been recorded as processed for this integration.
            if (processUID == 0) {
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails for the first time," +
                    " get the message UID of this timestamp (local date): " + integration.TimeStamp.ToLocalTime() + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Minimal);
                processUID = GetUIDOfTimestamp(imap, integration.TimeStamp);
                // GetUIDOfTimestamp gives 0 only when its search failed. Starting at UID 1, the
                // lowest valid UID, searches the whole mailbox.
                if (processUID == 0) {
                    processUID = 1;
                }
                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID of this" +
                    " timestamp is: " + processUID + " for mailbox " + integration.Mailbox, MqEventLog.EventLogLevel.Minimal);
            } else {
                // For example, a stored 4521 becomes 4522, so the last processed message is not
                // fetched again.
                processUID++;
            }
            return processUID;
        }

        /// <summary>
        /// Returns the UID of the first message received at or after the timestamp, the mailbox's
        /// next UID if none matches, or 0 if the search fails.
        /// </summary>
        private Int32 GetUIDOfTimestamp(Imap imap, DateTime emailTimestamp) {

            UInt32 uid = 0;

            try {
                MessageSet messages = null;
                // IMAP SINCE matches by date only, so same-day messages earlier than the timestamp
                // are returned too. The loop below compares full times: with a 14:00 timestamp, a
                // message at 09:00 that day is skipped.
                String filter = "SINCE \"" + emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) + "\"";//Search() method takes date in format 01-Feb-2018
                messages = imap.Search(filter, true);

                if (imap.LastMethodSuccess) {
                    // Default when no message qualifies: the UID the next arriving message will
                    // get, so a search from it finds only new mail.
                    uid = imap.UidNext;
                    if (messages != null && messages.Count > 0) {
                        for (int x = 0; x < messages.Count; x++) {
                            UInt32 id = messages.GetId(x);
                            // Only headers are fetched, since just the date is needed.
                            Email email = imap.FetchSingleHeader(id, true);
                            if (email == null) {
                                MqEventLog.LogError(imap.LastErrorText);
                                continue;
                            }

                            DateTime receivedDate = email.EmailDate;
                            CkDateTime ckDt = email.GetDt();
                            // The date from GetDt is used when that call succeeds; otherwise
                            // EmailDate stays.
                            if(email.LastMethodSuccess) {
                                receivedDate = ckDt.GetAsDateTime(false);
                            }

                            // Takes the first qualifying message in the order Search returned
                            // them.
                            if(receivedDate >= emailTimestamp) {
                                uid = id;
                                break;
                            }
                        }
                    }
                } else {
                    MqEventLog.LogError(imap.LastErrorText);
                }
            } catch(Exception ex) {
                MqEventLog.LogError(ex);
            }

            // Stays 0 when the search failed or an exception came before any assignment.
            return (int)uid;
        }

        /// <summary>
        /// Fetches and loads each message in the UID range fromUID to toUID and returns the fetched
        /// UIDs. It always logs in with the password, even when an OAuth record exists. toUID goes
        /// into the search text unchanged, so "*" reaches the highest UID. A non-numeric fromUID
        /// makes int.Parse throw, which the catch logs, returning an empty list.
        /// </summary>
        public List<string> QueryEmails(string fromUID, string toUID) {
            List<String> ret = new List<string>();

            try {
                bool blnConnected = Initialize(_integration, _integration.Project, _session);
                if(!blnConnected) {
                    MqEventLog.LogError(_imap.LastErrorText);
                    return ret;

                }
                if (!_imap.Login(_integration.Mailbox, _integration.Password)) {
                    MqEventLog.LogError(_imap.LastErrorText);
                } else {
                    MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");
                    if (!_imap.SelectMailbox("Inbox")) {
                        MqEventLog.LogError(_imap.LastErrorText);
                    } else {
                        MessageSet messages = null;
                        int intFromUID = int.Parse(fromUID);

                        MqEventLog.LogInformation("Searching for emails from UID " + intFromUID + " to " + toUID);

                        messages = _imap.Search("UID " + intFromUID + ":" + toUID, true);
                        if (!_imap.LastMethodSuccess) {
                            MqEventLog.LogError(_imap.LastErrorText);
                        } else if (messages != null) {
                            int messageCount = messages.Count;

                            MqEventLog.LogInformation("IMAPClient.GetMessages, Found " + messageCount + " emails in the range for the mailbox " + _integration.Mailbox, MqEventLog.EventLogLevel.Minimal);

                            // Get the specific uids
                            for (int i = 0; i < messageCount; i++) {

                                uint uid = messages.GetId(i);

                                Email email = null;
                                email = _imap.FetchSingle(uid, true);
                                if (!_imap.LastMethodSuccess) {
                                    MqEventLog.LogError(_imap.LastErrorText);
                                }
                                
                                if (email != null) {

                                    MqEMail emlEmail = new MqEMail();
                                    // Load's result is not checked; the UID is added whenever a
                                    // message was fetched.
                                    emlEmail.Load(email, _integration.Project, _imap != null, _integrParams.UseTidyDLL);

                                    ret.Add(messages.GetId(i).ToString());
                                }
                            }
                        } else {
                            MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.Minimal);
                        }
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            } finally {
                if (_imap != null) {
                    // Closes the connection on every path, including early returns and exceptions.
                    _imap.Disconnect();
                }
            }

            return ret;
        }
    }
} //End of namespace MqMailCheck
