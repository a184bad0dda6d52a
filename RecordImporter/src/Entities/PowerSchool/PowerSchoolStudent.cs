using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>A page of a school's students: {"students":{"student":[...]}}; past the last page "student" is absent.</summary>
    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudents students { get; set; }
    }

    public class PowerSchoolStudents
    {
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    /// <summary>
    /// A student. The import flattens it into columns named by the dotted property path (for
    /// example "name.last_name"), which the rule's mappings name, so only strings and nested
    /// plain classes are held here. id is the number the extension call takes.
    /// </summary>
    public class PowerSchoolStudentDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
    }

    /// <summary>A student's or staff member's name.</summary>
    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
    }

    /// <summary>enroll_status "A" is an active student.</summary>
    public class PowerSchoolSchoolEnrollment
    {
        public string enroll_status { get; set; }
        public string grade_level { get; set; }
        public string school_id { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        public string email { get; set; }
    }
}
