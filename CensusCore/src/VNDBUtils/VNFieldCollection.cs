using System;
using System.Linq;
using MqDBTools404;
using MqSQL10;

namespace VNDBUtils
{
    public enum TableRelationshipType
    {
        undetected_relationship,
        one_to_one,
        one_to_many
    }

    /// <summary>
    /// Looks up the engine's field definitions by name or by global ID.
    /// </summary>
    public class VNFieldCollection
    {
        private readonly CMqFieldCollection m_oFields;

        public VNFieldCollection(CMqFieldCollection oFields)
        {
            m_oFields = oFields;
        }

        /// <summary>The field whose global ID (its original caption) is sGlobalID, or null.</summary>
        public CMqField GetFieldByGID(string sGlobalID)
        {
            return m_oFields.Cast<CMqField>().FirstOrDefault(f => string.Equals(f.OriginalFieldCaption, sGlobalID, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The field named sName; with an undetected relationship the main table's field comes first.</summary>
        public CMqField GetField(string sName, TableRelationshipType eRelationship)
        {
            var oMatches = m_oFields.Cast<CMqField>().Where(f => string.Equals(f.FieldName, sName, StringComparison.OrdinalIgnoreCase));
            return oMatches.OrderBy(f => f.TableName == "tblDts" ? 0 : 1).FirstOrDefault();
        }

        public CMqField GetFieldByID(int iFieldID)
        {
            return m_oFields.Item(iFieldID);
        }

        public bool Exists(int iFieldID)
        {
            return m_oFields.Item(iFieldID) != null;
        }

        /// <summary>The field with this ID, or null.</summary>
        public Field GetField(int iFieldID)
        {
            CMqField oField = m_oFields.Item(iFieldID);
            return oField == null ? null : new DtsFieldDef(oField);
        }

        public Field GetField(DeclaredDtsField oField)
        {
            return GetField(oField.ID);
        }

        /// <summary>The ID of the field's choice value named sName, or -5555 (also when the project has no such field).</summary>
        public int ConvertToChoiceID(DeclaredDtsField oField, string sName)
        {
            Field oDef = GetField(oField);
            return oDef == null ? -5555 : oDef.ChoiceValues.IDFromName(sName ?? "");
        }

        /// <summary>The first field with this column name in this table and data store, or null.</summary>
        public Field GetFirstField(string sName, string sTable, int iDataStoreID)
        {
            CMqField oField = m_oFields.Cast<CMqField>().FirstOrDefault(f => string.Equals(f.FieldName, sName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.TableName, sTable, StringComparison.OrdinalIgnoreCase) && (int)f.TableDSType == iDataStoreID);
            return oField == null ? null : new DtsFieldDef(oField);
        }
    }

    /// <summary>
    /// Reads the value of a field from a row that a query over CMqSQLFieldCol returned.
    /// </summary>
    public class VNDtsDataReader
    {
        private readonly VNFieldCollection m_oFields;
        private readonly CMqSQLFieldCol m_oSQLFields;

        public VNDtsDataReader(VNFieldCollection oFields, CMqSQLFieldCol oSQLFields)
        {
            m_oFields = oFields;
            m_oSQLFields = oSQLFields;
        }

        public object GetItem(int iFieldID, System.Data.DataRow oRow)
        {
            CMqField oField = m_oFields.GetFieldByID(iFieldID);
            if (oField == null || !oRow.Table.Columns.Contains(oField.FieldName) || oRow[oField.FieldName] == DBNull.Value)
            {
                return null;
            }
            return oRow[oField.FieldName];
        }
    }
}
