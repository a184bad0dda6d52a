/*
 * Replaces the location and organization cells of each spreadsheet row with matching record IDs,
 * then passes every column of the row to a UserDataConverter. ConvertAll walks the rows in place.
 * The location lookup runs inline, and the organization lookup goes through
 * ConvertRecordField_Organization. The IDs are written before the per-column conversion, so the
 * converter sees IDs rather than names. Errors are logged and swallowed, and the method returns
 * nothing.
 */
using System;
using RecordImporter;

namespace RecordImporter
{
    using System.Linq;
    using MqCenCore;
    using MqUtilsNET;
    using VNDBUtils;
    using System.Data;

    class ExcelUsersDataConverter : ExcelDataConverter
    {
        public void ConvertAll (DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            try
            {
                // A single converter, with the rule set once, serves every row.
                var converter = new UserDataConverter(session);
                converter.ImportRule = rule;

                // The users project's Location field is the level that FindMatchOrCreateInLevel
                // searches or creates in.
                Field fldLocationUsers = session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);

                if (records != null)
                {
                    foreach(DataRow rec in records.Rows)
                    {
                        // A row that fails is logged and the next rows are still converted.
                        try
                        {
                            // This runs again for each row with the same result. A null result
                            // means the rule maps no location column, and the cell is left
                            // untouched.
                            var locationField = rule.MappedFields.Where(
                                f => f.FieldID == UserAccount.DtsFields.Location.ID
                            ).FirstOrDefault();
                            // A mapped column missing from the sheet is left out, as the import reads it as "".
                            if(locationField != null && VNDataRow.ColumnExists(rec, locationField.ExternalFieldName))
                            {
                                MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(rec[locationField.ExternalFieldName]));
                                string locVal = MqCenUtils.IfNull(rec[locationField.ExternalFieldName]);
                                // An empty cell skips both lookups and is written back as "".
                                if (locVal != "")
                                {
                                    var coll = session.Locations;
                                    MqEventLog.LogInformation("Looking by name for " + locVal);
                                    // The lookup is by any key first. Only if that returns null
                                    // does it fall back to FindMatchOrCreateInLevel.
                                    VNLocation loc = coll.FirstWithAnyKey(locVal);
                                    if(loc == null)
                                    {
                                        //// try it as an alias
                                        MqEventLog.LogInformation("Looking by alias for " + locVal);
                                        loc = coll.FindMatchOrCreateInLevel(locVal, null, fldLocationUsers, false);
                                    }
                                    if (loc != null)
                                    {
                                        // When neither lookup yields a location, the original text
                                        // stays in the cell.
                                        locVal = loc.ID.ToString();
                                    }
                                }
                                rec[locationField.ExternalFieldName] = locVal;
                                MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(rec[locationField.ExternalFieldName]));
                            }
                            var orgField = rule.MappedFields.Where(
                                f => f.FieldID == UserAccount.DtsFields.Organization.ID
                            ).FirstOrDefault();

                            if (orgField != null)
                            {
                                // The organization cell of the same row is converted after the
                                // location cell.
                                this.ConvertRecordField_Organization(rec, orgField, rule, session);
                            }

                            // The wrapper is built after both substitutions, so it reads the ID
                            // values.
                            var mappRow = new MappedDataRow(rule.MappedFields, rec);

                            foreach (DataColumn col in records.Columns)
                            {
                                // Matching ignores case between the mapped external name and the
                                // column caption. An unmapped column passes a null field to the
                                // converter.
                                var mappedField = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());

                                converter.ConvertMappedDataRowColumn(col, mappRow, mappedField);
                            }
                        }
                        catch (Exception exc)
                        {
                            MqEventLog.LogError(exc);
                        }
                        
                    }
                    

                }

                
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        /// <summary>
        /// Nothing changes unless the mapped field has CreateChoiceValIfMissing set. In that case a
        /// name with no existing organization creates one.
        /// </summary>
        private void ConvertRecordField_Organization(DataRow record, MappedField mappedField, ImportRule rule, MqCensusSessionCore session)
        {
            try
            {
                if((mappedField != null) && (record != null))
                {
                    if (mappedField.CreateChoiceValIfMissing)
                    {
                        string val = MqCenUtils.IfNull(record[mappedField.ExternalFieldName]);
                        // An empty cell skips the organization lookup and is written back
                        // unchanged.
                        if (val != "")
                        {
                        
                            var orgsColl = new OrganizationCollection(session);
                            // The cell value becomes the organization's ID, a new one's from Create.
                            if (!orgsColl.Exists(val))
                            {
                                UserAccountBase user = new UserAccountBase();
                                user.Name = val;
                                val = orgsColl.Create(user).ToString();
                            }
                            else val = orgsColl.Get(val).ID.ToString();

                        }

                        // The write is inside the CreateChoiceValIfMissing branch, so with the
                        // flag off the cell keeps its original text.
                        record[mappedField.ExternalFieldName] = val;
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure here is logged only. ConvertAll still converts the remaining columns
                // of the row.
                MqEventLog.LogError(exc);
            }
        }

    }
}
