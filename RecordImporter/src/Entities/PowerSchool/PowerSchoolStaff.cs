using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>A page of a school's staff: {"staffs":{"staff":[...]}}; past the last page "staff" is absent.</summary>
    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffs staffs { get; set; }
    }

    public class PowerSchoolStaffs
    {
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    /// <summary>
    /// A staff member, flattened into dotted columns like the student (for example
    /// "school_affiliations.school_affiliation.type"), so only strings and nested plain classes.
    /// </summary>
    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolEmails emails { get; set; }
        public PowerSchoolSchoolAffiliations school_affiliations { get; set; }
    }

    public class PowerSchoolEmails
    {
        public string work_email { get; set; }
    }

    public class PowerSchoolSchoolAffiliations
    {
        public PowerSchoolSchoolAffiliation school_affiliation { get; set; }
    }

    /// <summary>type "1" is a teacher; the converter makes any other type Staff.</summary>
    public class PowerSchoolSchoolAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }
}
