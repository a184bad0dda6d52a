using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// One record of a project, read with all its fields.
    /// </summary>
    public class DtsRecord
    {
        private readonly VNProject m_oProject;
        private readonly DataRow m_oRow;

        public DtsRecord(VNProject oProject, DataRow oRow)
        {
            m_oProject = oProject;
            m_oRow = oRow;
        }

        public int ID
        {
            get { return Convert.ToInt32(m_oRow["nID"]); }
        }

        public string GetFieldValueS(DeclaredDtsField oField)
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(Value(oField.Name));
        }

        /// <summary>The values of the fields with these IDs (a field the project doesn't define is left out).</summary>
        public FieldValueCollection GetFieldValues(int[] aFieldIDs)
        {
            var oValues = new FieldValueCollection();
            foreach (int iFieldID in aFieldIDs)
            {
                CMqField oField = m_oProject.MqProject.Fields.Item(iFieldID);
                if (oField != null)
                {
                    oValues.Add(new FieldValue(iFieldID, Value(oField.FieldName)));
                }
            }
            return oValues;
        }

        /// <summary>Writes the field's new value to the record's row.</summary>
        internal void SetFieldValue(DeclaredDtsField oField, object oValue)
        {
            m_oProject.ExecuteQuery("UPDATE [tblDts] SET [" + oField.Name + "] = ? WHERE [nID] = ?", cenDataStoreType.cenDat, oValue, ID);
            m_oRow[oField.Name] = oValue;
        }

        private object Value(string sColumn)
        {
            return m_oRow.Table.Columns.Contains(sColumn) ? m_oRow[sColumn] : null;
        }
    }

    public class FieldValueCollection
    {
        private readonly List<FieldValue> m_lstValues = new List<FieldValue>();

        public void Add(FieldValue oValue)
        {
            m_lstValues.Add(oValue);
        }

        /// <summary>The field's value; an empty one when the collection doesn't hold the field.</summary>
        public FieldValue Get(DeclaredDtsField oField)
        {
            return m_lstValues.FirstOrDefault(v => v.ID == oField.ID) ?? new FieldValue(oField.ID, null);
        }
    }

    public class FieldValue
    {
        public FieldValue(int iID, object oValue)
        {
            ID = iID;
            Value = oValue;
        }

        public int ID { get; private set; }
        public object Value { get; private set; }

        public string ValueS
        {
            get { return MqCenUtilsNET.MqCenUtils.IfNull(Value); }
        }

        public int ValueL
        {
            get { return MqCenUtilsNET.MqCenUtils.IfNullL(Value); }
        }
    }
}
