using System.Collections.Generic;

namespace RecordImporter.Entities.OneRoster
{
    /// <summary>A page of a school's students: {"users":{"student":[...]}}; past the last page "student" is absent.</summary>
    public class OneRosterStudentContainer
    {
        public OneRosterStudentUsers users { get; set; }
    }

    public class OneRosterStudentUsers
    {
        public List<OneRosterUser> student { get; set; }
    }

    /// <summary>A page of a school's teachers: {"users":{"staff":[...]}}; past the last page "staff" is absent.</summary>
    public class OneRosterStaffContainer
    {
        public OneRosterStaffUsers users { get; set; }
    }

    public class OneRosterStaffUsers
    {
        public List<OneRosterUser> staff { get; set; }
    }

    /// <summary>
    /// A student or teacher. Each property becomes a data-table column of the same name, which the
    /// rule's mappings name, so only strings are held here.
    /// </summary>
    public class OneRosterUser
    {
        public string sourceId { get; set; }
        public string identifier { get; set; }
        public string username { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string email { get; set; }
        public string role { get; set; }
        public string grade { get; set; }
        public string schoolSourceId { get; set; }
    }
}
