using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using Mqsysutils40;

namespace CensusCore
{
    /// <summary>
    /// Returns the Signature, and for brivity, only the Signature.
    /// The purpose is to restrict access to web operations.
    /// </summary>
    public static class SignatureManager
    {
        /// <summary>
        /// Makes the Signature verification
        /// </summary>
        /// <param name="Signature">The Signature to verify</param>
        /// <param name="Request">The request made</param>
        /// <param name="Encrypt">If the Signature is encrypted or not</param>
        /// <param name="Hash">If the Signature is hashed or not</param>
        /// <param name="SignatureParams">Params to use when creating the Signature</param>
        /// <param name="NumMins">Number of minutes in the past the Signature will consider the valid time to wait to the token to expire</param>
        /// <returns></returns>
        public static bool VerifySignature(string Signature, HttpRequest Request, bool Encrypt, 
            bool Hash, object SignatureParams, int NumMins = 2)
        {
            // A null, empty or whitespace signature is rejected before any candidate is built.
            if (!string.IsNullOrWhiteSpace(Signature))
            {
                List<string> possibleSignatures = GetPossibleSignatures(Request, Encrypt, Hash, SignatureParams, NumMins);

                //Is the given Signature contained in the array of allowable Signatures?
                if (possibleSignatures.Contains(Signature))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Makes all the possible Signatures possible in the past NumMinsInPast
        /// </summary>
        /// <param name="Request">The request made</param>
        /// <param name="Encrypt">If the Signature is encrypted or not</param>
        /// <param name="Hash">If the Signature is hashed or not</param>
        /// <param name="SignatureParams">Params to use when creating the Signature</param>
        /// <param name="NumMinsInPast">Number of minutes in the past the Signature will consider the valid time to wait to the token to expire</param>
        /// <returns></returns>
        private static List<string> GetPossibleSignatures(HttpRequest Request, bool Encrypt, bool Hash, 
            object SignatureParams, int NumMinsInPast)
        {
            List<string> ret = new List<string>();

            // A negative window is clamped to zero, which produces no candidates, so every
            // signature is then rejected.
            if (NumMinsInPast < 0)
                NumMinsInPast = 0;

            //Generate how the tokens for each time diference
            for (long i = 0; i < NumMinsInPast; i++)
            {
                // One candidate per minute offset from 0 to NumMinsInPast - 1. With the default of
                // 2, the current minute and the one before it are accepted. Only past minutes are
                // covered, never future ones.
                ret.Add(DoGetSignature(Request, Encrypt, Hash, SignatureParams, i));
            }

            return ret;
        }

        /// <summary>
        /// Generates one Signature, lagging the current time by the minimum difference
        /// </summary>
        /// <param name="Request">The request made</param>
        /// <param name="Encrypt">If the Signature is encrypted or not</param>
        /// <param name="Hash">If the Signature is hashed or not</param>
        /// <param name="SignatureParams">Params to use when creating the Signature</param>
        /// <param name="MinDiff">The time in minutes that the current time will be lagged</param>
        /// <returns></returns>
        private static string DoGetSignature(HttpRequest Request, bool Encrypt, bool Hash, 
            object SignatureParams, long MinDiff)
        {
            //Format that will be used for the date
            string format = "yyyyMMddHHmm";
            string ret = "";

            // Without a request, the host, remote address and physical path are left out, and the
            // signature depends only on the parameters and the time. An object[] parameter is
            // joined element by element. Any other value, including null, is wrapped in a
            // one-element array, so new object[] { 12, "ab" } adds "12ab".
            if (Request != null)
                ret = Request.ServerVariables["HTTP_HOST"] + Request.ServerVariables["REMOTE_ADDR"] + Request.ServerVariables["APPL_PHYSICAL_PATH"];

            //Get params values concat as one string
            ret += string.Join("", SignatureParams as object[] ?? new[] { SignatureParams });

            //TIME!

            //lag the current time
            System.DateTime dt = System.DateTime.Now;
            // Local server time to the minute. For example, 14:05 with MinDiff 1 appends the date
            // followed by 1404. The signer must use the same clock and time zone for the strings
            // to match.
            dt = dt.AddMinutes(-MinDiff);

            //Concatenate to create the whole string to be considered
            ret += dt.ToString(format);

            //encrypt token if asked to do so
            if(Encrypt)
            {
                // Created through COM by CLSID, so the class must be registered on the server.
                CMqStringManipulation sm = (CMqStringManipulation)
                    System.Activator.CreateInstance
                                      (System.Runtime.InteropServices.Marshal.GetTypeFromCLSID
                                      (new System.Guid("4C88BAD0-DA59-11D3-968F-00105AA730A1")));

                string tmpString = ret;

                ret = sm.MqEncrypt(ref tmpString);
            }

            //hash token if asked to
            if (Hash)
                ret = FormsAuthentication.HashPasswordForStoringInConfigFile(ret, "MD5").ToLower();

            return ret;
        }
    }
}
