using System;
using System.Text;

namespace MqUtilsNET
{
    public static class MqHexDecode
    {
        /// <summary>Hex pairs (as CenService.xml stores user names and paths) to the UTF-8 text they encode.</summary>
        public static string Decode(string hex)
        {
            string sHex = (hex ?? "").Trim();
            if (sHex.Length % 2 != 0)
            {
                throw new FormatException("The hex text has an odd number of digits.");
            }

            byte[] abBytes = new byte[sHex.Length / 2];
            for (int i = 0; i < abBytes.Length; i++)
            {
                abBytes[i] = Convert.ToByte(sHex.Substring(i * 2, 2), 16);
            }
            return Encoding.UTF8.GetString(abBytes);
        }
    }
}
