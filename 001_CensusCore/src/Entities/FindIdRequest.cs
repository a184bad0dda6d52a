using System.Collections.Generic;

namespace Entities.Request
{
    /// <summary>Which records to look for: values of unique fields (serial number, tag), in a location.</summary>
    public class FindIdRequest
    {
        public IEnumerable<string> UniqueFieldValues { get; set; }
        public IEnumerable<string> UniqueFieldNames { get; set; }
        public string WhereFilter { get; set; }
        public int Location { get; set; }

        /// <summary>1-based level of the location in the location tree.</summary>
        public int LocationLevel { get; set; }
    }
}
