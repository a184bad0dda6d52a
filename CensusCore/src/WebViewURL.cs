/*
 * Extracts the project name for the current web request from its URL by splitting on slashes,
 * taking one path segment and keeping the text before its first underscore.
 */
using System;

using ASPTypeLibrary;
using ADODB;
using System.Windows;
using System.Runtime.InteropServices;
using MqUtilsNET;
using MqCenX20;

namespace CensusCore
{
    class WebViewURL
    {
        #region Public functions

        /// <summary>
        /// Returns the project name for the current web session.
        /// </summary>
        /// <param name="oRequest"></param>
        /// <returns></returns>
        public static string GetProjNameFromPath(Request oRequest)
        {
            try
            {
                string sURL = WebUtils.GetCurrentURL(oRequest);

                string sPath = "";
                string sProjName = "";
                if (sURL != "")
                {
                    string[] sURLParts = sURL.Split(new char[] { '/' });
                    // Splitting on '/' puts the scheme and colon at index 0, an empty string at 1
                    // and the host at 2, so index 4 is the second path segment; a segment
                    // Proj_View gives Proj.
                    if (sURLParts.Length >= 5)
                    {
                        sPath = sURLParts[4];
                        if (sPath != "")
                        {
                            string[] sPathParts = sPath.Split(new char[] { '_' });
                            if (sPathParts.Length >= 0)
                            {
                                sProjName = sPathParts[0];
                            }
                        }
                    }
                }

                // An empty URL, fewer than five parts or an empty segment all give an empty name,
                // and so does any logged error.
                return sProjName;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return "";
            }
        }
        #endregion
    }
}
