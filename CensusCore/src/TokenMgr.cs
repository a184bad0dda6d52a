using ASPTypeLibrary;
using MqUtilsNET;
using System;
using System.Linq;

namespace CensusCore
{
    /// <summary>
    /// This class was added to add ability to request tokens from browser while having no active XPO session
    /// it should be aligned with the token manager class that is using xpo session  
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class TokenMgr
    {
        /// <summary>
        /// Generate a token for the request.
        /// </summary>
        /// <param name="oRequest"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Generate(Request oRequest)
        {
            return Generate(oRequest, 0);
        }
        #region Private functions

        /// <summary>
        /// Generate a token that's lagging the current time by iMinDiff minutes.
        /// </summary>
        /// <param name="oRequest"></param>
        /// <param name="iMinDiff"></param>
        /// <returns></returns>
        private static string Generate(Request oRequest, int iMinDiff)
        {
            // The token is the MD5 hex of the remote address and local time to the minute.
            // Requests from the same address within the same minute therefore receive the same
            // token.
            try
            {
                //Get the request details to create a string for the token 
                string sReqAddress = WebUtils.GetServerVariable("REMOTE_ADDR", oRequest);

                //Lag time by the given number of minutes.
                DateTime dt = DateTime.Now;
                dt = dt.AddMinutes(iMinDiff);

                //Concatenate the remote address and the time to create a string for the token
                string sTokenSource = sReqAddress + dt.ToString("yyyyMMddHHmm");
                //Hash the string to create the token
                return CensusCore.Cryptography.CalculateMD5Hash(sTokenSource);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }

        #endregion

        /// <summary>
        /// Validate that the given token is valid (i.e. one of the 11 generated within 5 minutes of the current time).
        /// </summary>
        /// <param name="sToken"></param>
        /// <param name="oRequest"></param>
        /// <returns></returns>
        public static Boolean Validate(string sToken, Request oRequest)
        {
            try
            {
                // Null or empty tokens are rejected before any candidate is generated.
                if (sToken != null && sToken != "")
                {
                    //Get the possible tokens (normally 11)
                    string[] sTokens = GetPossibleTokens(oRequest);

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
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Get all of the tokens that could be valid right now for the given request.
        /// </summary>
        /// <param name="oRequest"></param>
        /// <returns></returns>
        private static string[] GetPossibleTokens(Request oRequest)
        {
            try
            {
                // Eleven candidates: five minutes back, the current minute and five ahead. A token
                // is accepted within about five minutes either side of when it was made. Order
                // doesn't matter for Contains.
                string[] sTokens = new string[(5 * 2) + 1];

                int i = 0;
                for (int n = 1; n <= 5; ++n)
                {
                    sTokens[i] = Generate(oRequest, -n);//Generate a token from lagging the current time by n minutes
                    ++i;
                }

                sTokens[i] = Generate(oRequest, 0);//Generate a token from lagging the current time by zero minutes
                ++i;

                for (int n = 1; n <= 5; ++n)
                {
                    sTokens[i] = Generate(oRequest, n);//Generate a token from advancing the current time by n minutes
                    ++i;
                }

                return sTokens;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
