// Stand-in for Microsoft's ADODB interop library (ADO): a recordset held in memory, written back to SQLite,
// or read from a file that ADO persisted as XML (adPersistXML).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace ADODB
{
    public class Recordset
    {
        private Connection m_oConn;
        private string m_sSource = "";
        private List<string> m_lstNames = new List<string>();
        private List<object[]> m_lstRows = new List<object[]>();
        private List<object[]> m_lstOriginals = new List<object[]>();
        private List<bool[]> m_lstChanged = new List<bool[]>();
        private int m_iPos = -1;

        public LockTypeEnum LockType { get; set; } = LockTypeEnum.adLockReadOnly;
        public CursorTypeEnum CursorType { get; set; } = CursorTypeEnum.adOpenForwardOnly;

        public bool EOF
        {
            get { return m_lstRows.Count == 0 || m_iPos >= m_lstRows.Count; }
        }

        public bool BOF
        {
            get { return m_lstRows.Count == 0 || m_iPos < 0; }
        }

        /// <summary>
        /// Every row is held in memory, so the count is always known here; ADO gives -1 for a
        /// forward-only cursor.
        /// </summary>
        public int RecordCount
        {
            get { return m_lstRows.Count; }
        }

        public Fields Fields
        {
            get { return new Fields(this); }
        }

        internal List<string> Names
        {
            get { return m_lstNames; }
        }

        /// <summary>
        /// CursorType and LockType are only recorded here: a read-only recordset still allows
        /// AddNew and Update, where ADO refuses updates under adLockReadOnly.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            // Only a file persisted as XML is read here, whereas ADO also opens its binary ADTG
            // format.
            if (Options != -1 && (Options & (int)CommandTypeEnum.adCmdFile) != 0)
            {
                LoadXml(Convert.ToString(Source));
                return;
            }
            Connection oConn = ActiveConnection as Connection;
            if (oConn == null)
                throw new ArgumentException("ActiveConnection must be an ADODB.Connection.");
            if (CursorType != CursorTypeEnum.adOpenUnspecified)
                this.CursorType = CursorType;
            if (LockType != LockTypeEnum.adLockUnspecified)
                this.LockType = LockType;

            string sSQL = Convert.ToString(Source);
            using (SqliteCommand oCmd = new SqliteCommand(sSQL, oConn.SqliteConnection))
            {
                Fill(oConn, sSQL, oCmd);
            }
        }

        // Runs the command, keeps any rows it returns, and gives the number of rows it changed (-1 when it returns rows, as ADO does).
        internal int Fill(Connection oConn, string sSource, SqliteCommand oCmd)
        {
            Close();
            m_oConn = oConn;
            m_sSource = sSource;
            using (SqliteDataReader oReader = oCmd.ExecuteReader())
            {
                for (int i = 0; i < oReader.FieldCount; i++)
                    m_lstNames.Add(oReader.GetName(i));
                while (oReader.Read())
                {
                    object[] arrValues = new object[oReader.FieldCount];
                    oReader.GetValues(arrValues);
                    m_lstRows.Add(arrValues);
                    m_lstOriginals.Add((object[])arrValues.Clone());
                    m_lstChanged.Add(new bool[arrValues.Length]);
                }
                m_iPos = m_lstRows.Count > 0 ? 0 : -1;
                return oReader.FieldCount > 0 ? -1 : oReader.RecordsAffected;
            }
        }

        // Reads a persisted XML rowset: the columns are the schema's s:AttributeType elements (rs:name when the
        // column name is not a valid XML name), the rows are z:row elements with one attribute per non-null value.
        private void LoadXml(string sPath)
        {
            Close();
            XNamespace s = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00C04FB6DB08", rs = "urn:schemas-microsoft-com:rowset", z = "#RowsetSchema";
            XDocument oDoc = XDocument.Load(sPath);
            List<string> lstAttributes = oDoc.Descendants(s + "AttributeType").Select(e => (string)e.Attribute("name")).ToList();
            foreach (XElement oRow in oDoc.Descendants(z + "row"))
                lstAttributes.AddRange(oRow.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName).Where(n => !lstAttributes.Contains(n)).ToList());
            foreach (string sAttribute in lstAttributes)
            {
                XElement oType = oDoc.Descendants(s + "AttributeType").FirstOrDefault(e => (string)e.Attribute("name") == sAttribute);
                m_lstNames.Add((oType == null ? null : (string)oType.Attribute(rs + "name")) ?? sAttribute);
            }
            foreach (XElement oRow in oDoc.Descendants(z + "row"))
            {
                object[] arrValues = lstAttributes.Select(a => (object)(string)oRow.Attribute(a) ?? DBNull.Value).ToArray();
                m_lstRows.Add(arrValues);
                m_lstOriginals.Add((object[])arrValues.Clone());
                m_lstChanged.Add(new bool[arrValues.Length]);
            }
            m_iPos = m_lstRows.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Moving on does not save an edited row here; ADO calls Update itself when the current
        /// record has pending changes.
        /// </summary>
        public void MoveNext()
        {
            if (EOF)
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
            m_iPos++;
        }

        public void MoveFirst()
        {
            m_iPos = m_lstRows.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Closing twice is harmless here; ADO raises an error when an object is already closed.
        /// </summary>
        public void Close()
        {
            m_lstNames.Clear();
            m_lstRows.Clear();
            m_lstOriginals.Clear();
            m_lstChanged.Clear();
            m_iPos = -1;
        }

        /// <summary>
        /// FieldList and Values are ignored here, while ADO assigns them to the new row.
        /// </summary>
        public void AddNew(object FieldList, object Values)
        {
            if (m_oConn == null)
                throw new InvalidOperationException("Operation is not allowed when the object is closed.");
            object[] arrValues = Enumerable.Repeat((object)DBNull.Value, m_lstNames.Count).ToArray();
            m_lstRows.Add(arrValues);
            m_lstOriginals.Add(null);
            m_lstChanged.Add(new bool[arrValues.Length]);
            m_iPos = m_lstRows.Count - 1;
        }

        /// <summary>
        /// Fields and Values are ignored, and each change is written at once even under
        /// adLockBatchOptimistic, where ADO waits for UpdateBatch. A row that its original values
        /// no longer match is left unchanged with no error, where ADO reports that it cannot locate
        /// the row.
        /// </summary>
        public void Update(object Fields, object Values)
        {
            CheckCurrent();
            object[] arrValues = m_lstRows[m_iPos];
            object[] arrOriginals = m_lstOriginals[m_iPos];
            bool[] arrChanged = m_lstChanged[m_iPos];
            List<int> lstSet = Enumerable.Range(0, arrValues.Length).Where(i => arrChanged[i]).ToList();
            if (arrOriginals != null && lstSet.Count == 0)
                return;

            Match oMatch = Regex.Match(m_sSource, @"\bFROM\s+(\[[^\]]+\]|[^\s,;()]+)", RegexOptions.IgnoreCase);
            if (!oMatch.Success)
                throw new InvalidOperationException("Cannot find the table to update in: " + m_sSource);
            string sTable = oMatch.Groups[1].Value.Trim('[', ']');

            using (SqliteCommand oCmd = new SqliteCommand("", m_oConn.SqliteConnection))
            {
                StringBuilder sb = new StringBuilder();
                if (arrOriginals == null)
                {
                    sb.Append("INSERT INTO [" + sTable + "] (");
                    sb.Append(string.Join(", ", lstSet.Select(i => "[" + m_lstNames[i] + "]")));
                    sb.Append(") VALUES (" + string.Join(", ", lstSet.Select(i => "?")) + ")");
                    foreach (int i in lstSet)
                        oCmd.Parameters.Add(new SqliteParameter { Value = arrValues[i] });
                }
                else
                {
                    sb.Append("UPDATE [" + sTable + "] SET ");
                    sb.Append(string.Join(", ", lstSet.Select(i => "[" + m_lstNames[i] + "] = ?")));
                    sb.Append(" WHERE ");
                    sb.Append(string.Join(" AND ", m_lstNames.Select(s => "[" + s + "] IS ?")));
                    foreach (int i in lstSet)
                        oCmd.Parameters.Add(new SqliteParameter { Value = arrValues[i] });
                    foreach (object o in arrOriginals)
                        oCmd.Parameters.Add(new SqliteParameter { Value = o });
                }
                oCmd.CommandText = sb.ToString();
                oCmd.ExecuteNonQuery();
            }

            m_lstOriginals[m_iPos] = (object[])arrValues.Clone();
            m_lstChanged[m_iPos] = new bool[arrValues.Length];
        }

        internal object GetValue(int iIndex)
        {
            CheckCurrent();
            object o = m_lstRows[m_iPos][iIndex];
            if (o is long && (long)o >= int.MinValue && (long)o <= int.MaxValue)
                return (int)(long)o;
            return o;
        }

        internal void SetValue(int iIndex, object oValue)
        {
            CheckCurrent();
            m_lstRows[m_iPos][iIndex] = oValue ?? DBNull.Value;
            m_lstChanged[m_iPos][iIndex] = true;
        }

        private void CheckCurrent()
        {
            if (BOF || EOF)
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
        }
    }

    public class Fields
    {
        private Recordset m_oRs;

        internal Fields(Recordset oRs)
        {
            m_oRs = oRs;
        }

        public int Count
        {
            get { return m_oRs.Names.Count; }
        }

        public Field this[object Index]
        {
            get
            {
                int iIndex;
                if (Index is string)
                    iIndex = m_oRs.Names.FindIndex(s => string.Equals(s, (string)Index, StringComparison.OrdinalIgnoreCase));
                else
                    iIndex = Convert.ToInt32(Index);
                if (iIndex < 0 || iIndex >= m_oRs.Names.Count)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                return new Field(m_oRs, iIndex);
            }
        }
    }

    public class Field
    {
        private Recordset m_oRs;
        private int m_iIndex;

        internal Field(Recordset oRs, int iIndex)
        {
            m_oRs = oRs;
            m_iIndex = iIndex;
        }

        public string Name
        {
            get { return m_oRs.Names[m_iIndex]; }
        }

        public object Value
        {
            get { return m_oRs.GetValue(m_iIndex); }
            set { m_oRs.SetValue(m_iIndex, value); }
        }
    }
}
