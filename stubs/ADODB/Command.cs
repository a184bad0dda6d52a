// Stand-in for Microsoft's ADODB interop library (ADO): a command with positional ? parameters, run on SQLite.
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace ADODB
{
    public class Command
    {
        public Connection ActiveConnection { get; set; }
        public string CommandText { get; set; } = "";
        public CommandTypeEnum CommandType { get; set; } = CommandTypeEnum.adCmdText;
        public Parameters Parameters { get; } = new Parameters();

        public Parameter CreateParameter(string Name = "", DataTypeEnum Type = DataTypeEnum.adEmpty, ParameterDirectionEnum Direction = ParameterDirectionEnum.adParamInput, int Size = 0, object Value = null)
        {
            return new Parameter { Name = Name, Type = Type, Direction = Direction, Size = Size, Value = Value };
        }

        /// <summary>
        /// Options and CommandType are ignored here, so the text always runs as SQL on SQLite,
        /// where ADO would also run a stored procedure or a table name. Each parameter's Direction
        /// is ignored too, so output and return values are never written back, as ADO does.
        /// </summary>
        public Recordset Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            if (ActiveConnection == null)
                throw new InvalidOperationException("The connection cannot be used to perform this operation.");
            using (SqliteCommand oCmd = new SqliteCommand(CommandText, ActiveConnection.SqliteConnection))
            {
                object[] arrValues = Parameters as object[];
                if (arrValues == null)
                {
                    arrValues = new object[this.Parameters.Count];
                    for (int i = 0; i < arrValues.Length; i++)
                        arrValues[i] = this.Parameters[i].Value;
                }
                foreach (object o in arrValues)
                    oCmd.Parameters.Add(new SqliteParameter { Value = o ?? DBNull.Value });

                Recordset oRs = new Recordset();
                RecordsAffected = oRs.Fill(ActiveConnection, CommandText, oCmd);
                return oRs;
            }
        }
    }

    public class Parameters
    {
        private List<Parameter> m_lstItems = new List<Parameter>();

        public int Count
        {
            get { return m_lstItems.Count; }
        }

        public Parameter this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    Parameter oParam = m_lstItems.Find(p => string.Equals(p.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (oParam == null)
                        throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                    return oParam;
                }
                return m_lstItems[Convert.ToInt32(Index)];
            }
        }

        public void Append(object Object)
        {
            m_lstItems.Add((Parameter)Object);
        }
    }

    public class Parameter
    {
        public string Name { get; set; } = "";
        public DataTypeEnum Type { get; set; }
        public ParameterDirectionEnum Direction { get; set; } = ParameterDirectionEnum.adParamInput;
        public int Size { get; set; }
        public object Value { get; set; }
    }
}
