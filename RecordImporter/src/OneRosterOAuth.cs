/*
 * Receives the JSON token reply; property names match its keys, and only access_token is read.
 */
using Newtonsoft.Json;

namespace RecordImporter
{
    class OneRosterOAuth
    {
        public string access_token { get; set; }

        public string token_type { get; set; }

        public string expires_in { get; set; }
    }
}
