using System;
using MqRulesNET;

namespace MqCenCore
{
    /// <summary>Mails the census's system notifications to its own address (setting 1), through its SMTP server (settings 3 and 4).</summary>
    public class SystemNotificationSender
    {
        private readonly MqCensusSessionCore m_oSession;

        public SystemNotificationSender(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>Sends the notification; "&lt;Local Computer Info&gt;" in the body becomes this computer's name. False (logged) when it was not sent.</summary>
        public bool Send(string sSubject, string sBody)
        {
            string sAddress = MqCenUtilsNET.MqCenUtils.IfNull(m_oSession.LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?", (int)MqCenX20.cenSetting.cenSetting_MailAddress));
            var oMail = new MqMailIntegrationManager();
            oMail.Initialize(m_oSession.CenSessionApp, null);
            return oMail.SendEMail(0, false, sAddress, sAddress, "", sSubject, sBody.Replace("<Local Computer Info>", Environment.MachineName), null, false, false, false);
        }
    }
}
