using System.Collections.Generic;

namespace RecordImporter.Entities.OneRoster
{
    /// <summary>A page of schools: {"orgs":{"school":[...]}}; past the last page "school" is absent.</summary>
    public class OneRosterSchoolContainer
    {
        public OneRosterOrgs orgs { get; set; }
    }

    public class OneRosterOrgs
    {
        public List<OneRosterSchoolDetail> school { get; set; }
    }

    /// <summary>One school; sourceId names it in the teachers and students calls.</summary>
    public class OneRosterSchoolDetail
    {
        public string sourceId { get; set; }
        public string name { get; set; }
        public OneRosterMetadata metadata { get; set; }
    }

    /// <summary>The city the school's location is created in.</summary>
    public class OneRosterMetadata
    {
        public string city { get; set; }
    }
}
