using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>Imports the users of an Entra ID (Azure AD) group into a local group, through the rule's users import.</summary>
    public class AzureGroupImporter
    {
        private readonly UserImportRule _userImportRule;
        private readonly GraphServiceClient _graphClient;

        public AzureGroupImporter(UserImportRule userImportRule, MqCensusSessionCore session, GraphServiceClient graphClient)
        {
            _userImportRule = userImportRule;
            _graphClient = graphClient;
        }

        /// <summary>Reads the group's members page by page; each user is imported as the rule maps its properties and put in the local group.</summary>
        public async Task ImportUsers(Group group, string internalGroupName)
        {
            ImportRule rule = _userImportRule.ImpRuleDefinition;
            CollectionPage<DirectoryObject> page = await _graphClient.Groups[group.Id].Members.Request().GetAsync().ConfigureAwait(false);
            while (page != null)
            {
                List<User> users = page.OfType<User>().ToList();
                if (users.Count > 0)
                {
                    DataTable rows = new ImportToDataTableConverter().Convert(users, rule);
                    rule.TotalProcessed += rows.Rows.Count;
                    _userImportRule.Import(rows, new[] { internalGroupName });
                }
                page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync().ConfigureAwait(false);
            }
        }
    }
}
