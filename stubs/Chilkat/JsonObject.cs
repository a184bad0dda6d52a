// Stands in for Chilkat's JsonObject: a JSON object loaded from text, its members read by name.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Chilkat
{
    public class JsonObject
    {
        private Dictionary<string, object> m_dctMembers = new Dictionary<string, object>();

        /// <summary>Loads the JSON object; false (and no members) when the text is not one.</summary>
        public bool Load(string json)
        {
            try
            {
                m_dctMembers = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                return true;
            }
            catch (Exception)
            {
                m_dctMembers = new Dictionary<string, object>();
                return false;
            }
        }

        public bool HasMember(string jsonPath)
        {
            return m_dctMembers.ContainsKey(jsonPath);
        }

        /// <summary>The member's value as text; null when there is no such member.</summary>
        public string StringOf(string jsonPath)
        {
            object oValue;
            return m_dctMembers.TryGetValue(jsonPath, out oValue) ? Convert.ToString(oValue, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }
}
