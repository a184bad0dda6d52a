using System;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Net.Mail;

using MqRulesNET;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace MqMailCheck
{
    /// <summary>
    /// The purpose of this class is to monitor incoming emails.  It is responsible for 
    /// parsing through all census projects in an account and processing the mail
    /// integrations of each project.
    /// </summary>
    public class IncomingMailMonitor
    {
        #region -----Private-----
        //Set the ServiceFrequency to 2 minutes
        internal TimeSpan serviceFrequency = new TimeSpan(0,2,0);
        #endregion


        #region -----Constructor-----
        /// <summary>
        /// Initializes a new instance of the <see cref="IncomingMailMonitor"/> class.
        /// </summary>
        public IncomingMailMonitor()
        {
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="IncomingMailMonitor"/> class.
        /// </summary>
        ~IncomingMailMonitor()
        {
        }
        #endregion

        #region -----IMqThread Members-----
        /// <summary>
        /// Gets or sets the parent thread.
        /// </summary>
        /// <value>The parent thread.</value>
        public IMqServiceThread ParentThread
        {
            get;
            set;
        }
        /// <summary>
        /// Starts the IncomingMailMonitor and processes the mail for all projects.
        /// </summary>
        public void Start()
        {
            try
            {
                int iCounter = 1;

                Process p = Process.GetCurrentProcess();
                MqEventLog.LogInformation("Memory-" + iCounter + ":" + p.PrivateMemorySize64+","+p.Id);
                ProcessMailForAllProjects();

                p.Refresh();
                MqEventLog.LogInformation("Memory-" + iCounter + " after all projects :" + p.PrivateMemorySize64 + "," + p.Id);

            }
            catch (Exception err)
            {
                MqEventLog.LogError(err);
            }
        }
        #endregion
        /// <summary>
        /// Processes the incoming mail for all projects.
        /// </summary>
        private void ProcessMailForAllProjects()
        {
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ");
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                try {
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile,
                                                            "<TRUSTED_SESSION_PASSWORD>"
                                                          )) {
                        # region Get global mail integration parameters
                        MailIntegrationParameters globalIntegrParams = GetGlobalMailIntegParams(session);
                        # endregion

                        // For each project
                        foreach (VNProject project in session.Projects) {
                            // Sometimes, this object is null during shutdown
                            if (ParentThread != null && ParentThread.Running == false) {
                                break;
                            }
                            session.OpenProject(project.ID);

                            // Only projects with the hires feature have their mailboxes checked and
                            // their temp attachment folder cleared.
                            if (project.SupportsFeature(VNProject.ProjectFeature.hires)) {
                                //Process Integrations for the project
                                ProcessIntegrationsForProject(project, session, globalIntegrParams);

                                //Delete temp doc download folder
                                DeleteTempAttachDir(project);

                            }
                        }
                    }
                } finally {
                    // Also runs when the trusted session failed to open or a step threw.
                    session.CloseSession();
                    if (session is IDisposable) {
                        (session as IDisposable).Dispose();
                        session = null;
                    }
                }

                // The double collect with a wait for finalizers in between frees objects only
                // reclaimed after their finalizers run, before the next pass.
                GC.Collect();
                GC.WaitForPendingFinalizers();  //--Waits until the thread is destroyed
                GC.Collect();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        #region --HELPERS--
        /// <summary>
        /// Processes the incoming mail for each configuration item.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="session">The active session.</param>
        /// <param name="integrParams">The mail integration parameters.</param>
        public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                MqMailIntegrationCollection integrations = null;

                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name);

                //Get the config items for integration
                MqMailIntegrationManager emailServerManager = new MqMailIntegrationManager(session, project);
                integrations = (MqMailIntegrationCollection)emailServerManager.GetMailIntegrations();
                
                MqMailIntegration integration;
                Array keys = integrations.Keys;

                MqEventLog.LogInformation("now at:integration starting:" + keys);

                // Each integration is wrapped in its own try, so one failing mailbox does not stop
                // the rest of the project.
                for (int i = 0; i < keys.Length; i++) {
                    // Sometimes, this object is null during shutdown
                    if (ParentThread != null && ParentThread.Running == false) {
                        break;
                    }
                    try {
                        //Process email for the correct configuration item settings
                        integration = (MqMailIntegration)integrations.GetItem(Convert.ToInt32(keys.GetValue(i)));
                        if (integration.Enabled) {
                            // When OnlyProcessMailbox is set, only the integration whose address
                            // equals it exactly is processed.
                            if (String.IsNullOrEmpty(integrParams.OnlyProcessMailbox) || integrParams.OnlyProcessMailbox == integration.EMailAddress) {
                                MailboxProcessor mailbox = new MailboxProcessor(integration, project, integrParams);
                                MqEventLog.LogInformation("now at:mailbox starting");
                                mailbox.ProcessIncoming();
                            }
                        } else {
                            MqEventLog.LogInformation("Integration for email " + integration.EMailAddress + " is not enabled");
                        }
                    } catch (Exception ex) {
                        MqEventLog.LogError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Deletes the temp work folder.
        /// </summary>
        /// <param name="project">The project.</param>
        void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                //All attachments must be downloaded to the .temp folder only, no where else...
                string strTempAttachmentsDir = project.DataFilesTempLocation;

                if (Directory.Exists(strTempAttachmentsDir)) {
                    // Deletes the whole temp folder recursively, including anything left by other
                    // work in the project. Failures are only logged.
                    Directory.Delete(strTempAttachmentsDir, true);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session) {
            MailIntegrationParameters globalIntegrParams = new MailIntegrationParameters();

            // Read int BundleSize
            int dbIntBundleSize = 0;
            if (dbIntBundleSize > 0) {
                globalIntegrParams.BundleSize = dbIntBundleSize;
            }

            // Read UseTidyDLL
            if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.HTMLContentBodyHashing)) == 1) {
                globalIntegrParams.UseTidyDLL = true;
            } else {
                globalIntegrParams.UseTidyDLL = false;
            }

            return globalIntegrParams;
        }

        # region For E-5919 Query Email Monitor 

        /// <summary>
        /// Re-reads a UID range for the single mailbox named by OnlyProcessMailbox; nothing happens
        /// if no integration matches.
        /// </summary>
        public void QueryEmails(VNProject project, MailIntegrationParameters integrParams, string fromUID, string toUID) {
            try {
                MqMailIntegration integration = new MqMailIntegrationManager(project.Session, project).GetMailIntegration(integrParams.OnlyProcessMailbox);
                if (integration != null) {
                    MailboxProcessor processor = new MailboxProcessor(integration, project, integrParams);
                    processor.QueryEmails(fromUID, toUID);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
        
        #endregion

        #endregion --HELPERS--
    }
}
