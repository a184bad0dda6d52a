/*
 * Holds one field's global caption, numeric field ID and value, as gathered by
 * FieldValueCollection.
 */
using MqUtilsNET;

namespace CensusCore
{
    class FieldValue
    {
        private string m_sGlobalID;
        private int m_iID;
        private object m_Value;
     
        public string GlobalID
        {
            get { return m_sGlobalID; }
            set { m_sGlobalID = value; }
        }

        public int ID
        {
            get { return m_iID; }
            set { m_iID = value; }
        }

        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }
}
