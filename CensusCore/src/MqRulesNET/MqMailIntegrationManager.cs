using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Data;
using MqDBTools404;
using MqUtilsNET;
using VNDBUtils;

namespace MqRulesNET
{
    /// <summary>Reads mail templates and sends mail through the SMTP server named in the census settings.</summary>
    public partial class MqMailIntegrationManager
    {
        private const int DEFAULT_SMTP_PORT = 25;

        private MqCenX20.IMqCenApp m_oCenApp;
        private MqCenX20.CMqProject m_oProject;

        public MqMailIntegrationManager()
        {
        }

        public void Initialize(MqCenX20.IMqCenApp oCenApp, MqCenX20.CMqProject oProject)
        {
            m_oCenApp = oCenApp;
            m_oProject = oProject;
        }

        /// <summary>The MqMailTemplate named sName, or null when there is none.</summary>
        public object GetMailTemplateByName(string sName)
        {
            DataTable oRows = new VNDataStore(LicensesStore()).ExecuteQuery("SELECT [tSubject], [tBody], [tCC], [bHTMLBody] FROM [tblMailTemplates] WHERE [tName] = ?", sName).Tables[0];
            if (oRows.Rows.Count == 0)
            {
                MqEventLog.LogWarning("The mail template " + sName + " was not found.");
                return null;
            }
            DataRow oRow = oRows.Rows[0];
            return new MqMailTemplate
            {
                Subject = MqCenUtilsNET.MqCenUtils.IfNull(oRow[0]),
                BodyText = MqCenUtilsNET.MqCenUtils.IfNull(oRow[1]),
                CC = MqCenUtilsNET.MqCenUtils.IfNull(oRow[2]),
                HTMLBody = MqCenUtilsNET.MqCenUtils.IfNullL(oRow[3]) != 0
            };
        }

        /// <summary>
        /// Sends the mail through the SMTP server and port of the settings (tblSettings of the licences store).
        /// sTo and sCC may hold several addresses separated by ";" or ",". oAttachments holds file paths (string[]) or is null.
        /// This build keeps no mail history (bSaveHistory) and always sends synchronously (bAsync).
        /// On failure the error is logged, and false is returned, or, when bShowErrors, the error is thrown.
        /// </summary>
        public bool SendEMail(int iUserID, bool bSaveHistory, string sFrom, string sTo, string sCC, string sSubject, string sBody, object oAttachments, bool bIsHtml, bool bAsync, bool bShowErrors)
        {
            try
            {
                string sHost = GetSetting(MqCenX20.cenSetting.cenSetting_SMTPServer);
                if (sHost == "")
                {
                    throw new InvalidOperationException("No SMTP server is set (setting " + (int)MqCenX20.cenSetting.cenSetting_SMTPServer + ").");
                }
                string sPort = GetSetting(MqCenX20.cenSetting.cenSetting_SMTPPort);
                int iPort = sPort == "" ? DEFAULT_SMTP_PORT : int.Parse(sPort);

                using (var oMessage = new MailMessage())
                using (var oClient = new SmtpClient(sHost, iPort))
                {
                    oMessage.From = new MailAddress(sFrom);
                    oMessage.To.Add(AddressList(sTo));
                    if (AddressList(sCC) != "")
                    {
                        oMessage.CC.Add(AddressList(sCC));
                    }
                    oMessage.Subject = sSubject ?? "";
                    oMessage.Body = sBody ?? "";
                    oMessage.IsBodyHtml = bIsHtml;
                    IEnumerable<string> lstFiles = oAttachments as IEnumerable<string>;
                    if (lstFiles != null)
                    {
                        foreach (string sFile in lstFiles)
                        {
                            oMessage.Attachments.Add(new Attachment(sFile));
                        }
                    }

                    oClient.Send(oMessage);
                }
                MqEventLog.LogInformation("Mail \"" + sSubject + "\" sent to " + sTo + " for user #" + iUserID + " through " + sHost + ":" + iPort, MqEventLog.EventLogLevel.Minor);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, "Unable to send the mail \"" + sSubject + "\" to " + sTo + " for user #" + iUserID + ".");
                if (bShowErrors)
                {
                    throw;
                }
                return false;
            }
        }

        private CMqDataStore LicensesStore()
        {
            CMqDataStore oStore = MqCenUtilsNET.MqCenUtils.GetDataStore(m_oCenApp.DataStores, cenDataStoreType.cenLicenses);
            if (oStore == null)
            {
                throw new InvalidOperationException("The session has no licences data store.");
            }
            return oStore;
        }

        /// <summary>The setting's value from tblSettings, trimmed; "" when it is not set.</summary>
        private string GetSetting(MqCenX20.cenSetting eSetting)
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(new VNDataStore(LicensesStore()).ExecuteScalar("SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?", (int)eSetting)).Trim();
        }

        /// <summary>Addresses separated by ";" or "," as the comma-separated list MailAddressCollection.Add takes.</summary>
        private static string AddressList(string sAddresses)
        {
            return string.Join(",", (sAddresses ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                      .Select(s => s.Trim()).Where(s => s != ""));
        }
    }
}
