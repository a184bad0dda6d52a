using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CensusCore
{
    /// <summary>
    /// Hashes text with MD5 and returns it as hex. Callers treat an empty result as failure.
    /// </summary>
    class Cryptography
    {
        /// <summary>
        /// This class provides cryptographic functionality without the need to use COM references
        /// that were throwing errors in the .Net framework after being compiled as a DLL.
        /// </summary>
        /// <param name="input">The input to the MD5 Hash</param>
        /// <returns></returns>
        public static string CalculateMD5Hash(string input)
        {
            try
            {
                // step 1, calculate MD5 hash from input 
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash;
                using (MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    hash = md5.ComputeHash(inputBytes);
                }

                // step 2, convert byte array to hex string 
                StringBuilder sb = new StringBuilder();

                // Each byte becomes two uppercase hex digits, so the 16-byte MD5 digest always
                // gives a 32-character string. GetTimeTokenPart in User relies on that length.
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                // A null input throws while being encoded and ends here as well, so the empty
                // string means both null input and any other error.
                return "";
            }
        }
    }
}
