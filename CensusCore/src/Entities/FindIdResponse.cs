using System.Collections.Generic;
using CensusCore;

namespace Entities.Response
{
    public class FindIdResponse
    {
        public FindIdResponse()
        {
            IdCollection = new List<object>();
            ValueCollection = new List<Asset>();
            NotFoundCollection = new List<string>();
            NotAvaliableCollection = new List<string>();
        }

        /// <summary>The IDs of the records found.</summary>
        public List<object> IdCollection { get; set; }

        /// <summary>The records found, with their unique values.</summary>
        public List<Asset> ValueCollection { get; set; }

        /// <summary>The values whose records are not in the location asked for.</summary>
        public List<string> NotFoundCollection { get; set; }

        /// <summary>The values that no record has, or only records that the WhereFilter leaves out.</summary>
        public List<string> NotAvaliableCollection { get; set; }
    }
}

namespace Entities.Response
{
    /// <summary>The values that could not be added, each with the reason.</summary>
    public class AddAssetsResponse
    {
        public List<AddAssetResult> Errors { get; set; }

        public class AddAssetResult
        {
            public string ErrorMsg { get; set; }
            public string FailedVals { get; set; }
        }
    }
}
