using System;
using System.Collections;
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
    public partial class DtsRecord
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

        public VNProject Project
        {
            get { return m_oProject; }
        }

        public DtsRecHistory History
        {
            get { return new DtsRecHistory(this); }
        }

        public string GetFieldValueS(DeclaredDtsField oField)
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(Value(oField.Name));
        }

        public int GetFieldValueL(DeclaredDtsField oField)
        {
            return MqCenUtilsNET.MqCenUtils.IfNullL(Value(oField.Name));
        }

        /// <summary>The field's date, or DateTime.MinValue when it has none.</summary>
        public DateTime GetFieldValueD(DeclaredDtsField oField)
        {
            DateTime dValue;
            return DateTime.TryParse(GetFieldValueS(oField), out dValue) ? dValue : DateTime.MinValue;
        }

        /// <summary>The values of a multi-choice field, or null when it has none.</summary>
        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField oField)
        {
            string sValue = GetFieldValueS(oField);
            return sValue == "" ? null : new MultiChoiceValues(sValue);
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
                    oValues.Add(new FieldValue(iFieldID, OutputValue(oField, Value(oField.FieldName))));
                }
            }
            return oValues;
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return m_oProject.FieldValuesToSave();
        }

        /// <summary>Writes the field's new value to the record's row.</summary>
        internal void SetFieldValue(DeclaredDtsField oField, object oValue)
        {
            m_oProject.ExecuteQuery("UPDATE [tblDts] SET [" + oField.Name + "] = ? WHERE [nID] = ?", cenDataStoreType.cenDat, oValue, ID);
            m_oRow[oField.Name] = oValue;
        }

        public void UpdateField(int iFieldID, object oValue)
        {
            var oValues = FieldValuesToSave();
            oValues.Add(new FieldValue(iFieldID, oValue));
            Update(oValues);
        }

        /// <summary>
        /// Writes the values of the record's own (tblDts) fields that differ from the stored ones; with bKeepHistory
        /// each change is also kept in tblHistory, with the value's notes. False when the write failed.
        /// </summary>
        public bool Update(FieldValueCollection oValues, bool bKeepHistory = true)
        {
            try
            {
                foreach (FieldValue oValue in oValues)
                {
                    CMqField oField = m_oProject.MqProject.Fields.Item(oValue.ID);
                    if (oField == null || oField.TableName != "tblDts" || oField.FieldName == "nID")
                    {
                        continue;
                    }
                    object oNew = oValue.Value is Enum ? Convert.ToInt32(oValue.Value) : oValue.Value is DateTime ? ((DateTime)oValue.Value).ToString("yyyy-MM-dd HH:mm:ss") : oValue.Value;
                    // "<mqnull>" is the product's mark of a field to clear; a log field's new text is added to what it holds.
                    oNew = "<mqnull>".Equals(oNew) ? DBNull.Value : oField.DataType == (int)DataType.Log ? MqCenUtilsNET.MqCenUtils.IfNull(Value(oField.FieldName)) + oNew : oNew;
                    if (MqCenUtilsNET.MqCenUtils.IfNull(Value(oField.FieldName)) == MqCenUtilsNET.MqCenUtils.IfNull(oNew))
                    {
                        continue;
                    }
                    SetFieldValue(new DeclaredDtsField(oField.FieldID, oField.FieldName), oNew);
                    if (bKeepHistory)
                    {
                        m_oProject.ExecuteQuery("INSERT INTO [tblHistory] ([nRecordID], [nFieldID], [tValue], [tNotes], [dTimeStamp]) VALUES (?, ?, ?, ?, ?)", cenDataStoreType.cenDat,
                            ID, oField.FieldID, MqCenUtilsNET.MqCenUtils.IfNull(oNew), oValue.Notes, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }

        private object Value(string sColumn)
        {
            return m_oRow.Table.Columns.Contains(sColumn) ? m_oRow[sColumn] : null;
        }
    }

    /// <summary>The kept changes of a record's fields.</summary>
    public class DtsRecHistory
    {
        private readonly DtsRecord m_oRecord;

        internal DtsRecHistory(DtsRecord oRecord)
        {
            m_oRecord = oRecord;
        }

        /// <summary>The field's latest change, or null when none was kept.</summary>
        public DtsRecHistoryChange LastChange(DeclaredDtsField oField)
        {
            DataTable oRows = m_oRecord.Project.ExecuteQuery("SELECT [dTimeStamp] FROM [tblHistory] WHERE [nRecordID] = ? AND [nFieldID] = ? ORDER BY [nID] DESC LIMIT 1",
                cenDataStoreType.cenDat, m_oRecord.ID, oField.ID).Tables[0];
            return oRows.Rows.Count == 0 ? null : new DtsRecHistoryChange { TimeStamp = DateTime.Parse(oRows.Rows[0][0].ToString()) };
        }
    }

    public class DtsRecHistoryChange
    {
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>Field values to save; a later value of a field replaces the earlier one.</summary>
    public partial class FieldValueCollection : IEnumerable<FieldValue>
    {
        private readonly List<FieldValue> m_lstValues = new List<FieldValue>();

        public FieldValueCollection()
        {
        }

        public FieldValueCollection(VNProject oProject)
        {
        }

        public List<FieldValue> List
        {
            get { return m_lstValues; }
        }

        public void Add(FieldValue oValue)
        {
            m_lstValues.RemoveAll(v => v.ID == oValue.ID);
            m_lstValues.Add(oValue);
        }

        public void Add(Field oField, object oValue)
        {
            Add(new FieldValue(oField.ID, oValue));
        }

        public void Add(DeclaredDtsField oField, object oValue)
        {
            Add(new FieldValue(oField.ID, oValue));
        }

        public void Add(List<FieldValue> lstValues)
        {
            lstValues.ToList().ForEach(Add);
        }

        /// <summary>Adds the row's value of each enabled mapped field whose column the row has.</summary>
        public void Load(VNDataRow oRow, List<MappedField> lstMappedFields)
        {
            foreach (MappedField oMapped in lstMappedFields.Where(m => !m.Disabled && oRow.DataRow.Table.Columns.Contains(m.ExternalFieldName)))
            {
                Add(new FieldValue(oMapped.FieldID, oRow.Get(oMapped.ExternalFieldName)));
            }
        }

        public void Remove(DeclaredDtsField oField)
        {
            m_lstValues.RemoveAll(v => v.ID == oField.ID);
        }

        /// <summary>The field's value, or null when the collection doesn't hold the field.</summary>
        public FieldValue Get(DeclaredDtsField oField)
        {
            return m_lstValues.FirstOrDefault(v => v.ID == oField.ID);
        }

        /// <summary>The field's value as text; "" when the collection doesn't hold the field.</summary>
        public string GetValueS(DeclaredDtsField oField)
        {
            FieldValue oValue = Get(oField);
            return oValue == null ? "" : oValue.ValueS;
        }

        public object GetValue(Field oField, out bool bSpecified)
        {
            FieldValue oValue = m_lstValues.FirstOrDefault(v => v.ID == oField.ID);
            bSpecified = oValue != null;
            return oValue == null ? null : oValue.Value;
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return m_lstValues.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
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
        /// <summary>The note kept with the change the value makes.</summary>
        public string Notes { get; set; }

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
