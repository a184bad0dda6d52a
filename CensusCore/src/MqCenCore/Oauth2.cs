using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Refreshes the OAuth2 access token of a configuration item from its refresh token, at the item's token URL,
    /// and saves the new token(s) to the item.
    /// </summary>
    public class Oauth2
    {
        public Oauth2(int iConfigItemID, MqCensusSessionCore oSession)
        {
            DtsRecord oItem = oSession.Settings.GetRecord(ConfigurationItemManager.ConfigurationItemType.ConfigurationItem_dts, iConfigItemID);
            if (oItem != null)
            {
                RefreshToken(oItem, true);
            }
        }

        public Oauth2()
        {
        }

        /// <summary>Saves the tokens to the integration's record (a refresh token only when there is one).</summary>
        public void SaveToken(string sAccessToken, string sRefreshToken, DtsRecord oIntegration)
        {
            FieldValueCollection oValues = oIntegration.FieldValuesToSave();
            oValues.Add(ConfigurationItem.DtsFields.AccessToken, sAccessToken);
            if (!string.IsNullOrEmpty(sRefreshToken))
            {
                oValues.Add(ConfigurationItem.DtsFields.RefreshToken, sRefreshToken);
            }
            oIntegration.Update(oValues);
        }

        /// <summary>Refreshes the item's access token when it has a refresh token and, unless bForce, its ExpirationDate has passed.</summary>
        public void RefreshToken(DtsRecord oItem, bool bForce)
        {
            try
            {
                if (oItem.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken) == ""
                    || (!bForce && oItem.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate) > DateTime.Now))
                {
                    return;
                }
                var oForm = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", oItem.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken) },
                    { "client_id", oItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientID) },
                    { "client_secret", MqCenUtils.Decrypt(oItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientSecret)) }
                };
                using (var oClient = new WebClient())
                {
                    byte[] abAnswer = oClient.UploadValues(oItem.GetFieldValueS(ConfigurationItem.DtsFields.TokenURL), oForm);
                    var oToken = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(abAnswer));
                    oItem.SetFieldValue(ConfigurationItem.DtsFields.AccessToken, oToken["access_token"]);
                    if (oToken.ContainsKey("refresh_token"))
                    {
                        oItem.SetFieldValue(ConfigurationItem.DtsFields.RefreshToken, oToken["refresh_token"]);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
