using System.Collections.Generic;
using MqCenCore;

namespace GSuiteAPI
{
    /// <summary>
    /// The Google values the web app holds in memory for GSuiteDataStore: the OAuth states ("oauth_" keys) and the
    /// tokens by user ID, each as its JSON. Shared by the whole process.
    /// </summary>
    public static class SessionGsuite
    {
        public static List<Item> Credentials { get; set; } = new List<Item>();
    }

    /// <summary>A value of SessionGsuite.Credentials: its key and its JSON.</summary>
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public partial class GSuiteClient
    {
        private MqCensusSessionCore _session;
    }
}

namespace ServiceCensusCore
{
    public partial class GSessionDispatcher
    {
        private MqCensusSessionCore _session;
    }

    public partial class GoogleDeviceActionExecuter
    {
        private MqCensusSessionCore _session;
    }
}
