using System;
using System.Linq;
using MqCensusWeb;
using MqCenInt;
using MqCenX20;
using ADODB;

namespace CensusCore
{
    /// <summary>
    /// A token is the MD5 hex of user ID, primary e-mail and local time to the hour. It therefore
    /// stays valid while its hour is inside the configured window.
    /// </summary>
    public class TokenManager
    {
        /// <summary>
        /// Generate a token for the user.
        /// </summary>
        /// <param name="iUserID"></param>
        /// <param name="oCenApp"></param>
        /// <returns></returns>

        public static string Generate(int iUserID, IMqCenApp oCenApp)
        {
            return Generate(iUserID, 0, oCenApp);
        }

        #region Private functions

        /// <summary>
        /// Generate a token that's lagging the user's current time by iHourDiff hours.
        /// </summary>
        /// <param name="iUserID"></param>
        /// <param name="iHourDiff"></param>
        /// <param name="oCenApp"></param>
        /// <returns></returns>
        private static string Generate(int iUserID, int iHourDiff, IMqCenApp oCenApp)
        {
            try
            {
                string sToken = "";
                //Get users details to create a string for the token 

                CMqUserMgr oUM = new CMqUserMgr();
                //We need to use initializeEx, which takes datastores as a param, because if we use Initialize, then there is no DataStore param passed, which means that CMqUserClass will tell its base class (CMqDBAdapter), ::InitializeDB to use the CurrentDB, which is also ""
                //That mean that the DataStores will be unassigned, which leads to access violations when things try to use DataStores, which they do to get connections etc.
                //Using initialize here instead of initializeEx caused a crash, specifically in InitialisePrimaryDataStore in MqDBDataStores.cpp, tracing back to IsUserWeb
                object oDataStores = oCenApp.CurrentProject.GetAllDataStores();
                oUM.InitializeEx(ref oDataStores);
                Recordset oRS = oUM.GetUserInfoByID(ref iUserID);
                // For an unknown user the token stays empty and Generate returns "".
                if (oRS.EOF == false)
                {
                    //Concatenate the user ID and the e-mail address to create a string for the token
                    string sTokenSource = iUserID.ToString() +
                                     MqCenUtilsNET.MqCenUtils.IfNull(oRS.Fields["tEmailName"]);
                    MqCenUtilsNET.MqCenUtils.IfNull(oRS.Fields["tUserName"]);
                                    

                    //Lag time by the given number of hours.
                    DateTime dt = DateTime.Now;
                    // The offset is added, so callers pass 0 or negative values to step back in
                    // time.
                    dt = dt.AddHours(iHourDiff);

                    // Hour precision: all tokens for a user within the same clock hour are
                    // identical. For example, user 7 with e-mail x@y in hour 13 hashes "7x@y" plus
                    // the date plus "13".
                    sTokenSource += dt.ToString("yyyyMMddHH");

                    //Hash the string to create the token
                    sToken = CensusCore.Cryptography.CalculateMD5Hash(sTokenSource);
                }
                oRS.Close();

                return sToken;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return "";
            }
        }

        #endregion

        /// <summary>
        /// Validate that the given token is valid (i.e. one of the tokens generated in the past x hours).
        /// </summary>
        /// <param name="sToken"></param>
        /// <param name="iUserID"></param>
        /// <param name="oCenApp"></param>
        /// <returns></returns>
        public static Boolean Validate(string sToken, int iUserID, IMqCenApp oCenApp)
        {
            try
            {
                // Null or empty tokens are rejected before any setting is read. If
                // GetPossibleTokens fails and returns null, Contains throws and ends in the catch
                // below as false.
                if (sToken != null && sToken != "")
                {
                    //Get the possible tokens (normally 24)
                    string[] sTokens = GetPossibleTokens(iUserID, oCenApp);

                    //Is the given token contained in the array of allowable tokens?
                    if (sTokens.Contains(sToken))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Get all of the tokens that could be valid right now for the given user.
        /// </summary>
        /// <param name="iUserID"></param>
        /// <param name="oCenApp"></param>
        /// <returns></returns>
        private static string[] GetPossibleTokens(int iUserID, IMqCenApp oCenApp)
        {
            try
            {
                CMqSettingClass oSettingCls = new CMqSettingClass();
                MqDBTools404.cenDSConnectionReturnEnum oCenDSRetType = MqDBTools404.cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                MqCenX20.cenSetting oSetting = MqCenX20.cenSetting.cenSetting_HourLimit;
                ADODB.Connection oConn = MqCenUtilsNET.MqCenUtils.GetDataStore(oCenApp.DataStores, MqDBTools404.cenDataStoreType.cenLicenses).GetConnection(ref oCenDSRetType);
                //The setting is read through CMqSettingClass, which caches it, instead of oCenApp.CurrentProject.GetSetting, which does not.
                string sHourMax = oSettingCls.GetSettingValue(ref oConn, ref oSetting);
                int iHour = 24;
                if (sHourMax != "")
                {
                    iHour = int.Parse(sHourMax);
                }
                //Return an array, iHour elements long, containing all of the tokens that the given user would have used
                //from the current hour back to iHour - 1 hours in the past.
                string[] sTokens = new string[iHour];

                int i = 0;
                // With the default of 24, the tokens cover the current hour and the 23 before it.
                // A setting of 0 gives an empty array, so nothing validates. A non-numeric setting
                // throws in int.Parse and returns null.
                for (int n = 0; n < iHour; ++n)
                {
                    // n is negated to step back. Each call reads the user record again.
                    sTokens[i] = Generate(iUserID, -n, oCenApp);//Generate a token from lagging the current time by n hours
                    ++i;
                }
                return sTokens;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
