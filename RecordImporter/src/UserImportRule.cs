using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Imports user rows, mapped by a rule, into the users project: a row updates the account that has its
    /// external ID, PowerSchool ID, e-mail or logon name (in that order), or makes a new one, and puts it in the
    /// groups named. A Location that is a census location's full name is saved as that location's ID, and each
    /// account saved gets the import's date as its Last_Imported_Date.
    /// </summary>
    public partial class UserImportRule
    {
        private static readonly VNDBUtils.DeclaredDtsField[] KeyFields = { UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.ExternalID_PowerSchool, UserAccount.DtsFields.Email, UserAccount.DtsFields.LogonName };
        private readonly MqCensusSessionCore _session;

        public UserImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            _session = session;
            ImpRuleDefinition = rule;
        }

        public ImportRule ImpRuleDefinition { get; private set; }
        /// <summary>When set, a row without an e-mail is skipped.</summary>
        public bool SkipIfNoEmail { get; set; }

        /// <summary>Forgets the default values of the previous batch.</summary>
        public void Reset()
        {
            ImpRuleDefinition.DefaultValues.Clear();
        }

        /// <summary>Imports every row; the number of accounts added or updated.</summary>
        public int Import(DataTable rows, string[] groupNames)
        {
            return rows.Rows.Cast<DataRow>().Count(r => ImportRow(r, groupNames) != null);
        }

        /// <summary>Imports one row; the account saved, or null when the row was skipped or failed.</summary>
        public AccountBase ImportRow(DataRow row, string[] groupNames)
        {
            try
            {
                VNProject users = _session.Projects.GetUsersProject();
                FieldValueCollection values = users.FieldValuesToSave();
                values.Load(new MappedDataRow(ImpRuleDefinition.MappedFields, row).VNDataRow, ImpRuleDefinition.MappedFields);
                foreach (DefaultValueField defaultValue in ImpRuleDefinition.DefaultValues.Where(d => values.All(v => v.ID != d.FieldID || v.ValueS == "")))
                {
                    values.Add(new FieldValue(defaultValue.FieldID, defaultValue.DefaultValue));
                }
                if (SkipIfNoEmail && values.GetValueS(UserAccount.DtsFields.Email) == "")
                {
                    ImpRuleDefinition.Logger.LogInformation("Skipping a user without e-mail: " + values.GetValueS(UserAccount.DtsFields.Last_Name));
                    return null;
                }
                VNDBUtils.DeclaredDtsField key = KeyFields.FirstOrDefault(k => values.GetValueS(k) != "");
                if (key == null)
                {
                    ImpRuleDefinition.TotalErrors++;
                    ImpRuleDefinition.Logger.LogInformation("Skipping a user row without a key (external ID, e-mail or logon name)");
                    return null;
                }
                VNLocation location = _session.Locations.GetByFullName(values.GetValueS(UserAccount.DtsFields.Location));
                if (location != null)
                {
                    values.Add(UserAccount.DtsFields.Location, location.ID);
                }
                values.Add(UserAccount.DtsFields.Last_Imported_Date, DateTime.Now);
                if (values.GetValueS(UserAccount.DtsFields.Name) == "")
                {
                    values.Add(UserAccount.DtsFields.Name, (values.GetValueS(UserAccount.DtsFields.First_Name) + " " + values.GetValueS(UserAccount.DtsFields.Last_Name)).Trim());
                }
                DtsRecord account = users.Records.GetRecord(key, values.GetValueS(key));
                if (groupNames != null && groupNames.Length > 0)
                {
                    string groups = account == null ? "" : account.GetFieldValueS(UserAccount.DtsFields.Groups);
                    values.Add(UserAccount.DtsFields.Groups, string.Join(";", groups.Split(';').Concat(groupNames).Where(g => g != "").Distinct()));
                }
                if (account != null)
                {
                    account.Update(values);
                    ImpRuleDefinition.TotalSynchronized++;
                    ImpRuleDefinition.Logger.LogInformation("Updated user " + account.ID + " " + values.GetValueS(UserAccount.DtsFields.Name), MqEventLog.EventLogLevel.UserActivity);
                    return new AccountBase { ID = account.ID };
                }
                int id = users.Records.Create(values);
                ImpRuleDefinition.TotalAdded++;
                ImpRuleDefinition.Logger.LogInformation("Added user " + id + " " + values.GetValueS(UserAccount.DtsFields.Name), MqEventLog.EventLogLevel.UserActivity);
                return new AccountBase { ID = id, Added = true };
            }
            catch (Exception ex)
            {
                ImpRuleDefinition.TotalErrors++;
                MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
