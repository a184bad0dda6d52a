/*
 * Collects field values in the order they are added and renders them as ID=value pairs joined by
 * semicolons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;
using MqDBTools404;
using MqUtilsNET;

namespace CensusCore
{
    class FieldValueCollection
    {
        private List<FieldValue> m_lstFldValues = new List<FieldValue>();

        /// <summary>
        /// A null field is skipped silently, so callers can pass lookups that found nothing.
        /// </summary>
        public void Add(CMqField oFld, Object Value)
        {
            if (oFld != null)
            {
                FieldValue oFldValue = new FieldValue();
                oFldValue.GlobalID = oFld.OriginalFieldCaption;
                oFldValue.ID = oFld.FieldID;
                oFldValue.Value = Value;
                m_lstFldValues.Add(oFldValue);
            }
        }

        /// <summary>
        /// Values go through Convert.ToString, where null becomes empty, and are then encoded.
        /// Fields 3 and 9 holding 42 and null give 3= with the encoded 42, then ;9= with an encoded
        /// empty string. An empty collection gives an empty string.
        /// </summary>
        public string ToStringIDs()
        {
            string[] strArr = new string[m_lstFldValues.Count];

            for (int i = 0; i < m_lstFldValues.Count; i++)
            {
                FieldValue oFldValue = m_lstFldValues[i];
                strArr[i] = oFldValue.ID + "=" + VNString.PropStringEncode(Convert.ToString(oFldValue.Value));
            }

            return string.Join(";", strArr);
        }
    }
}
