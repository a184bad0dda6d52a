using System.Collections.Generic;
using System.Data;
using Google.Apis.Admin.Directory.directory_v1.Data;

namespace RecordImporter
{
    public partial class UserImportRule
    {
        /// <summary>Turns the source's users into the rows that SyncPage imports (GoogleUserDataConverter for Google's).</summary>
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>Imports one page of Google users through the converter; they count as processed by the rule.</summary>
        public void SyncPage(IList<User> users)
        {
            if (users == null || users.Count == 0)
            {
                return;
            }
            DataTable rows = new ImportToDataTableConverter(CustomConverter).Convert(users, ImpRuleDefinition);
            Import(rows, null);
            ImpRuleDefinition.TotalProcessed += users.Count;
        }
    }
}
