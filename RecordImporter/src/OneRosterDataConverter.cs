/*
 * Rewrites and converts the rows of a OneRoster user DataTable using an import rule's field
 * mappings. For each row, when a school location is given, the mapped Location column is
 * overwritten with that location's full name and a non-empty Homeroom_Teacher column is cleared.
 * Every column is then passed, with its matching mapped field, to a UserDataConverter. Errors are
 * logged and rethrown.
 */
#region

using System;
using System.Linq;
using System.Data;
using MqUtilsNET;
using MqCenCore;

#endregion

namespace RecordImporter
{
    class OneRosterDataConverter
    {
        /// <summary>
        /// A null records table does nothing; a mapped column missing from the table makes the
        /// DataRow indexer throw, which is logged and rethrown to the caller.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                var dataConvert = new UserDataConverter(session)
                {
                    ImportRule = rule
                };
                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        if (schoolLocation != null)
                        {
                            //Location
                            var locationField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (locationField != null)
                            {
                                MqEventLog.LogInformation("Before convert, loc value = " + MqCenUtils.IfNull(row[locationField.ExternalFieldName]));
                                var value = schoolLocation.ResolveFullName();
                                row[locationField.ExternalFieldName] = value;
                                MqEventLog.LogInformation("After convert, loc value = " + MqCenUtils.IfNull(row[locationField.ExternalFieldName]));
                            }

                            //Teacher
                            var teacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (teacherField != null)
                            {
                                var value = MqCenUtils.IfNull(row[teacherField.ExternalFieldName]);
                                // Blank teacher values are left alone; any other value is replaced
                                // by an empty string, so no teacher text from the source is kept.
                                if (value != "")
                                {
                                    var newValue = "";
                                    MqEventLog.LogInformation("Before convert, teacher value = " + value);
                                    row[teacherField.ExternalFieldName] = newValue;
                                    MqEventLog.LogInformation(" After convert, teacher value = " + MqCenUtils.IfNull(row[teacherField.ExternalFieldName]));
                                }
                            }
                        }

                        //Category
                        var CatField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();


                        var importMappedDataRow = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Matches the lower-cased external name against the column caption, so
                            // case differences are ignored; unmapped columns get a null field but
                            // are still passed to the converter.
                            var matchingImportField = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            dataConvert.ConvertMappedDataRowColumn(col, importMappedDataRow, matchingImportField);
                        }


                    }
                }
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
                throw;
            }
        }
    }
}
