namespace MqUtilsNET
{
    /// <summary>
    /// The census helpers under the name the services and importers use; each hands on to MqCenUtilsNET.MqCenUtils.
    /// </summary>
    public static class MqCenUtils
    {
        public static string Decrypt(string s)
        {
            return MqCenUtilsNET.MqCenUtils.Decrypt(s);
        }

        public static int IfNullL(object oValue)
        {
            return MqCenUtilsNET.MqCenUtils.IfNullL(oValue);
        }
    }
}
