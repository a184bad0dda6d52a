using System.Collections.Generic;
using System.Linq;
using Entities.Common;

namespace Entities.Request
{
    /// <summary>Which records to look for: values of unique fields (serial number, tag), in a location.</summary>
    public class FindIdRequest
    {
        /// <summary>The user the search is made as, and the project it searches.</summary>
        public string UserName { get; set; }
        public string ProjectName { get; set; }
        public IEnumerable<string> UniqueFieldValues { get; set; }
        /// <summary>The columns of the serial number and of the tag, in that order.</summary>
        public IEnumerable<string> UniqueFieldNames { get; set; }
        /// <summary>The condition of the records that are there but not available.</summary>
        public string WhereFilter { get; set; }
        public int Location { get; set; }

        /// <summary>1-based level of the location in the location tree.</summary>
        public int LocationLevel { get; set; }

        /// <summary>Whether the request holds all that the search needs; what is missing when not.</summary>
        public ValidationResult Validate()
        {
            var oResult = new ValidationResult();
            oResult.Check(!string.IsNullOrEmpty(UserName), "UserName is missing.");
            oResult.Check(!string.IsNullOrEmpty(ProjectName), "ProjectName is missing.");
            oResult.Check(UniqueFieldValues != null && UniqueFieldValues.Any(), "UniqueFieldValues is empty.");
            oResult.Check(UniqueFieldNames != null && UniqueFieldNames.Count() == 2, "UniqueFieldNames must name the serial number and the tag columns.");
            oResult.Check(!string.IsNullOrEmpty(WhereFilter), "WhereFilter is missing.");
            oResult.Check(Location > 0 && LocationLevel > 0, "Location and LocationLevel must be given.");
            return oResult;
        }
    }

    /// <summary>Which fields of a record to read (their IDs; the values are not used).</summary>
    public class RecordFieldsRequest
    {
        public string ProjectName { get; set; }
        public long RecordId { get; set; }
        public List<DtsFieldValue> fieldValues { get; set; }

        public ValidationResult Validate()
        {
            var oResult = new ValidationResult();
            oResult.Check(!string.IsNullOrEmpty(ProjectName), "ProjectName is missing.");
            oResult.Check(RecordId > 0, "RecordId is missing.");
            oResult.Check(fieldValues != null && fieldValues.Count > 0, "fieldValues is empty.");
            return oResult;
        }
    }

    /// <summary>New values for some fields of the records of a project.</summary>
    public class DTSRecordsRequest
    {
        public int ProjectID { get; set; }
        public List<DtsFieldValue> FieldValues { get; set; }
        public int[] RecordIDs { get; set; }
    }

    /// <summary>A field's value as a request gives it: the field's ID and the value as text.</summary>
    public class DtsFieldValue
    {
        public int ID { get; set; }
        public string Value { get; set; }
    }
}

namespace Entities.Common
{
    /// <summary>The outcome of a request's validation: OK, or the messages that say what is wrong.</summary>
    public class ValidationResult
    {
        public ValidationResult()
        {
            Messages = new List<string>();
        }

        public bool IsOk
        {
            get { return Messages.Count == 0; }
        }

        public List<string> Messages { get; private set; }

        internal void Check(bool bOk, string sMessage)
        {
            if (!bOk)
            {
                Messages.Add(sMessage);
            }
        }
    }
}
