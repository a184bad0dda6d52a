using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>A page of schools: {"schools":{"school":[...]}}; past the last page "school" is absent.</summary>
    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchools schools { get; set; }
    }

    public class PowerSchoolSchools
    {
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    /// <summary>One school; id names it in the staff and student calls.</summary>
    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public PowerSchoolAddresses addresses { get; set; }
    }

    public class PowerSchoolAddresses
    {
        public PowerSchoolAddress physical { get; set; }
    }

    /// <summary>The city the school's location is created in.</summary>
    public class PowerSchoolAddress
    {
        public string city { get; set; }
    }
}
