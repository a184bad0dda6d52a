using System;
using System.Linq;
using MqDBTools404;

namespace VNDBUtils
{
    public enum DataType
    {
        Text,
        Number,
        Date,
        Choice,
        MultiChoice,
        Int,
        Boolean,
        DateTime,
        Time,
        /// <summary>Text that each write adds to (an activity log).</summary>
        Log
    }

    /// <summary>
    /// A field of a project, as the .NET code reads its definition.
    /// </summary>
    public class Field
    {
        public Field(CMqField oField)
        {
            ID = oField.FieldID;
            Name = oField.FieldName;
            Caption = oField.Caption;
            TableName = oField.TableName;
            DataType = (DataType)oField.DataType;
            ChoiceValues = new ChoiceValueCollection(oField);
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string Caption { get; private set; }
        public string TableName { get; private set; }
        public DataType DataType { get; private set; }
        public ChoiceValueCollection ChoiceValues { get; private set; }
    }

    public class DtsFieldDef : Field
    {
        /// <summary>What names the properties of a record's JSON: the fields' IDs.</summary>
        public enum JSONPropertyMapping
        {
            ID
        }

        public DtsFieldDef(CMqField oField) : base(oField)
        {
        }
    }

    /// <summary>
    /// The values of a choice field, from its definition: "ID|Name|alias|alias;ID|Name".
    /// </summary>
    public class ChoiceValueCollection : ChoiceTable
    {
        private readonly string[][] m_aChoices;

        public ChoiceValueCollection(CMqField oField) : this(oField.Choices)
        {
            Field = oField;
        }

        public ChoiceValueCollection(string sChoices)
        {
            m_aChoices = (sChoices ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('|')).ToArray();
        }

        /// <summary>The name of the value that has sAlias as its name or one of its aliases; status 1 when found, -5555 when not.</summary>
        public string FirstNameFromAlias(string sAlias, out int status)
        {
            string[] aChoice = m_aChoices.FirstOrDefault(c => c.Skip(1).Any(a => string.Equals(a.Trim(), sAlias.Trim(), StringComparison.OrdinalIgnoreCase)));
            status = aChoice == null ? -5555 : 1;
            return aChoice == null ? "" : aChoice[1];
        }

        /// <summary>The name of the value with this ID, or null.</summary>
        public string NameFromID(int iID)
        {
            string[] aChoice = m_aChoices.FirstOrDefault(c => c.Length > 1 && c[0].Trim() == iID.ToString());
            return aChoice == null ? null : aChoice[1];
        }

        /// <summary>The ID of the value named sName, or -5555.</summary>
        public int IDFromName(string sName)
        {
            string[] aChoice = m_aChoices.FirstOrDefault(c => c.Length > 1 && string.Equals(c[1], sName.Trim(), StringComparison.OrdinalIgnoreCase));
            return aChoice == null ? -5555 : Convert.ToInt32(aChoice[0]);
        }
    }
}
