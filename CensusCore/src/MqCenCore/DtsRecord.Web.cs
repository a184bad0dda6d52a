using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Entities.Request;
using MqDBTools404;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// What the web app's record API reads and writes on a record.
    /// </summary>
    public partial class DtsRecord
    {
        private bool m_bChoiceAsID = true;

        /// <summary>False gives the values of choice fields (GetFieldValues) as their names instead of their IDs.</summary>
        public bool GetChoiceFieldValueAsID
        {
            get { return m_bChoiceAsID; }
            set { m_bChoiceAsID = value; }
        }

        /// <summary>The field's value: null when it has none, a whole number as an int.</summary>
        public object GetFieldValue(DeclaredDtsField oField)
        {
            object oValue = Value(oField.Name);
            return oValue == DBNull.Value ? null : oValue is long ? Convert.ToInt32(oValue) : oValue;
        }

        public decimal GetFieldValueC(DeclaredDtsField oField)
        {
            object oValue = GetFieldValue(oField);
            return oValue == null || oValue.ToString() == "" ? 0 : Convert.ToDecimal(oValue);
        }

        /// <summary>The value of the field with this ID as text; "" when the project has no such field.</summary>
        public string GetFieldValueS(int iFieldID)
        {
            CMqField oField = m_oProject.MqProject.Fields.Item(iFieldID);
            return oField == null ? "" : MqCenUtilsNET.MqCenUtils.IfNull(Value(oField.FieldName));
        }

        public FieldValueCollection GetFieldValues(DeclaredDtsField[] aFields)
        {
            return GetFieldValues(aFields.Select(f => f.ID).ToArray());
        }

        /// <summary>
        /// Writes the values (keeping their history when bKeepHistory); with bRunTriggers the project's triggers adjust
        /// them first (an asset's status follows its repair and allocation). oResults.Message is empty when it worked.
        /// </summary>
        public bool Update(FieldValueCollection oValues, bool bKeepHistory, bool bRunTriggers, out UpdatableDtsRecord.UpdateResults oResults)
        {
            oResults = new UpdatableDtsRecord.UpdateResults { Message = "" };
            if (bRunTriggers && m_oProject.TemplateID == VNProject.ProjTemplate.Assets)
            {
                Asset.ApplyStatusTrigger(oValues);
            }
            if (!Update(oValues, bKeepHistory))
            {
                oResults.Message = "Record " + ID + " could not be updated.";
                return false;
            }
            return true;
        }

        /// <summary>Runs the actions of the rule (rows of tblRuleActions): each sets a field of the record to its value.</summary>
        public void ExecuteRuleActions(int iRuleID)
        {
            DataTable oActions = m_oProject.ExecuteQuery("SELECT [nFieldID], [tValue] FROM [tblRuleActions] WHERE [nRuleID] = ? ORDER BY [nOrder]", cenDataStoreType.cenDat, iRuleID).Tables[0];
            FieldValueCollection oValues = FieldValuesToSave();
            foreach (DataRow oRow in oActions.Rows)
            {
                oValues.Add(new FieldValue(Convert.ToInt32(oRow["nFieldID"]), oRow["tValue"]) { Notes = "Rule " + iRuleID });
            }
            Update(oValues);
        }

        /// <summary>The value as GetFieldValues gives it: a choice field's name when GetChoiceFieldValueAsID is false.</summary>
        private object OutputValue(CMqField oField, object oValue)
        {
            if (m_bChoiceAsID || oField.DataType != (int)DataType.Choice || MqCenUtilsNET.MqCenUtils.IfNull(oValue) == "")
            {
                return oValue;
            }
            return new ChoiceValueCollection(oField.Choices).NameFromID(MqCenUtilsNET.MqCenUtils.IfNullL(oValue)) ?? oValue;
        }
    }

    public partial class FieldValueCollection
    {
        /// <summary>Adds the values a request gives.</summary>
        public void Add(List<DtsFieldValue> lstValues)
        {
            foreach (DtsFieldValue oValue in lstValues ?? new List<DtsFieldValue>())
            {
                Add(new FieldValue(oValue.ID, oValue.Value));
            }
        }

        /// <summary>Takes the values a request gives in place of the ones held.</summary>
        public void Load(List<DtsFieldValue> lstValues)
        {
            m_lstValues.Clear();
            Add(lstValues);
        }

        /// <summary>The values as the engine's record information: "fieldID=value;fieldID=value", each value escaped.</summary>
        public string ToStringIDs()
        {
            return string.Join(";", m_lstValues.Select(v => v.ID + "=" + MqUtilsNET.VNString.PropStringEncode(v.ValueS)));
        }

        /// <summary>The values as a JSON object (a dictionary for a JSON serializer), its properties named as asked.</summary>
        public object ToJSON(DtsFieldDef.JSONPropertyMapping eMapping)
        {
            return m_lstValues.ToDictionary(v => v.ID.ToString(), v => v.Value == DBNull.Value ? null : v.Value);
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>Writes the values to each of the records; false when one of them does not exist or could not be written.</summary>
        public bool Update(int[] aIDs, FieldValueCollection oValues)
        {
            bool bAll = true;
            foreach (int iID in aIDs)
            {
                DtsRecord oRecord = GetRecord(iID);
                bAll = oRecord != null && oRecord.Update(oValues) && bAll;
            }
            return bAll;
        }

        /// <summary>Deletes the records with their history; lstErrors gets a line for each one that does not exist.</summary>
        public bool Delete(int[] aIDs, ref List<string> lstErrors)
        {
            foreach (int iID in aIDs)
            {
                if (GetRecord(iID) == null)
                {
                    lstErrors.Add("Record " + iID + " does not exist.");
                    continue;
                }
                m_oProject.ExecuteQuery("DELETE FROM [tblHistory] WHERE [nRecordID] = ?", cenDataStoreType.cenDat, iID);
                m_oProject.ExecuteQuery("DELETE FROM [tblDts] WHERE [nID] = ?", cenDataStoreType.cenDat, iID);
            }
            return lstErrors.Count == 0;
        }

        /// <summary>The first record whose value of one of the fields (tried in order) is sKey, or null.</summary>
        public DtsRecord GetRecordWithAnyKey(string sKey, int[] aFieldIDs)
        {
            foreach (int iFieldID in aFieldIDs)
            {
                CMqField oField = m_oProject.MqProject.Fields.Item(iFieldID);
                DtsRecord oRecord = oField == null || oField.TableName != "tblDts" ? null : First("[" + oField.FieldName + "] = ?", sKey);
                if (oRecord != null)
                {
                    return oRecord;
                }
            }
            return null;
        }

        /// <summary>The IDs of the records whose value of one of the fields is sSearch (any case); the web view only shows them.</summary>
        public int[] GetIDs(int iViewID, int[] aFieldIDs, string sSearch)
        {
            var lstFields = aFieldIDs.Select(i => m_oProject.MqProject.Fields.Item(i)).Where(f => f != null && f.TableName == "tblDts").ToList();
            if (lstFields.Count == 0)
            {
                return new int[0];
            }
            string sWhere = string.Join(" OR ", lstFields.Select(f => "[" + f.FieldName + "] = ? COLLATE NOCASE"));
            return m_oProject.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE " + sWhere + " ORDER BY [nID]", cenDataStoreType.cenDat, lstFields.Select(f => (object)sSearch).ToArray())
                .Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
        }

        /// <summary>
        /// The rows of the list: the layout's fields of the records of the stored query, in the list's sort, at most TopN,
        /// each column named by the list's FieldColumnsTemplate.
        /// </summary>
        public DataTable Get(DataListInfo oList)
        {
            int[] aFieldIDs = oList.Layout.GetFieldIDs();
            string sSQL = new MqQueryEngine(m_oProject.Session, m_oProject).GetQuerySQL(oList.QueryID, aFieldIDs, CensusCore.Common.QueryStyle.FlatData, true) + oList.OrderBy();
            DataTable oTable = m_oProject.ExecuteQuery(sSQL + (oList.TopN > 0 ? " LIMIT " + oList.TopN : "")).Tables[0];
            var lstFields = aFieldIDs.Select(i => m_oProject.MqProject.Fields.Item(i)).Where(f => f != null).ToList();
            for (int i = 0; i < lstFields.Count && i < oTable.Columns.Count; i++)
            {
                oTable.Columns[i].ColumnName = oList.ColumnAlias(lstFields[i]);
            }
            return oTable;
        }

        /// <summary>The rows of the list as a JSON array of objects.</summary>
        public string GetJSON(DataListInfo oList)
        {
            return JsonConvert.SerializeObject(Get(oList));
        }
    }
}
