using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// One student with an extension table:
    /// {"student":{"_extension_data":{"_table_extension":{"name":"u_x","_field":[{"name":..,"value":..}]}}}}.
    /// </summary>
    public class PowerSchoolStudentExt
    {
        public PowerSchoolStudentExtBody student { get; set; }
    }

    public class PowerSchoolStudentExtBody
    {
        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolTableExtension _table_extension { get; set; }
    }

    public class PowerSchoolTableExtension
    {
        public string name { get; set; }
        public List<PowerSchoolExtensionField> _field { get; set; }
    }

    /// <summary>A field of an extension table; its value goes to the column EXT.table.field.</summary>
    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
