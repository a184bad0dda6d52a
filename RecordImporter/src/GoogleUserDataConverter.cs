/*
 * Turns Google Directory users into data-table rows for a user import. The constructor lists the
 * columns the import requires and the user fields they fill, and ValidateAddDataRow admits only
 * Google User objects. ConvertSourceValueToDataRowColumn is called per source property and writes
 * the derived columns: three name parts, the local groups from the user's OU and Google groups,
 * and a census location ID. GetDomain and GetLocationID are its helpers; the location one can
 * create census locations as a side effect.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// Turns Google Directory users into user rows: their ID, e-mail and names, the local groups their Google groups and
    /// OU are mapped to, and their first Google location as a location of the census (made when missing).
    /// </summary>
    public class GoogleUserDataConverter : IImportRecordConverter
    {
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;
        private readonly DirectoryService _directoryService;

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule importRule, DirectoryService directoryService)
        {
            _session = session;
            _importRule = importRule;
            _directoryService = directoryService;
            // These required mappings tie the columns this converter writes, such as
            // "Name.GivenName", "Groups" and "Location", to user fields, so their names must match
            // those set in ConvertSourceValueToDataRowColumn.
            RequiredMappedFields = new List<MappedField>
            {
                new MappedField { ExternalFieldName = "Id", FieldID = UserAccount.DtsFields.ExternalID.ID },
                new MappedField { ExternalFieldName = "PrimaryEmail", FieldID = UserAccount.DtsFields.Email.ID },
                new MappedField { ExternalFieldName = "Name.GivenName", FieldID = UserAccount.DtsFields.First_Name.ID },
                new MappedField { ExternalFieldName = "Name.FamilyName", FieldID = UserAccount.DtsFields.Last_Name.ID },
                new MappedField { ExternalFieldName = "Name.FullName", FieldID = UserAccount.DtsFields.Name.ID },
                new MappedField { ExternalFieldName = "Groups", FieldID = UserAccount.DtsFields.Groups.ID },
                new MappedField { ExternalFieldName = "Location", FieldID = UserAccount.DtsFields.Location.ID }
            };
        }

        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }

        public List<MappedField> RequiredMappedFields { get; set; }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return sourceObject is User;
        }

        /// <summary>Fills the name, group and location columns; the other properties are copied as they are.</summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            var user = sourceObject as User;
            switch (property.Name)
            {
                case "Name":
                    // A user with no Name object gets empty strings in all three name columns
                    // rather than nulls.
                    convertedRow["Name.GivenName"] = user.Name?.GivenName ?? "";
                    convertedRow["Name.FamilyName"] = user.Name?.FamilyName ?? "";
                    convertedRow["Name.FullName"] = user.Name?.FullName ?? "";
                    return true;
                case "Locations":
                    convertedRow["Location"] = GetLocationID(user);
                    return true;
                case "OrgUnitPath":
                    // The groups come back separated by ';', and Trim drops separators at either
                    // end, so ";A;B;" is stored as "A;B".
                    convertedRow["Groups"] = new GoogleUser().GetVZGroups(user.OrgUnitPath, user.Id, _importRule, GetDomain(user), _directoryService).Trim(';');
                    return false;
            }
            return false;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
        }

        /// <summary>The tenant's domain (from its organization's e-mail), or the user's own.</summary>
        private string GetDomain(User user)
        {
            string email = _importRule.Organization == null ? "" : _importRule.Organization.DtsRec.GetFieldValueS(UserAccount.DtsFields.Email);
            email = email.Contains("@") ? email : user.PrimaryEmail ?? "";
            return email.Substring(email.IndexOf('@') + 1);
        }

        /// <summary>The ID of the user's first location (country, city, building) in the census, or "" when it has none.</summary>
        private string GetLocationID(User user)
        {
            if (user.Locations == null || user.Locations.Count == 0 || _importRule.Organization == null)
            {
                return "";
            }
            MqUtilsNET.LocationBase location = GoogleLocation.ConvertTo(user.Locations[0], _importRule.Organization);
            VNLocation found = null;
            // Levels are walked as country, city, then building, and each is found or created
            // inside the level before it. Blank levels are skipped, so country "US" with building
            // "Main" and no city puts "Main" directly under "US".
            foreach (string name in new[] { location.Country, location.City, location.Building_School }.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                found = _session.Locations.FindMatchOrCreateInLevel(name, found, null, true);
            }
            // found is the deepest level reached, and it stays null only when every level was
            // blank.
            return found == null ? "" : found.ID.ToString();
        }
    }
}
