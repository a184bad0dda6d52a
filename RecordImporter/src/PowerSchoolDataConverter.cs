/*
 * Rewrites PowerSchool export rows in place, then passes each row, column by column, to a
 * UserDataConverter. ConvertAll reads the rule's Category default to choose a prefix ("s" for
 * Students, "t" for Staff) for the PowerSchool external ID. It also puts the full name of the
 * given school location into the mapped location cell and replaces homeroom teacher last names
 * with names found through LookupTeacher. A mapped staff type becomes a category code. All
 * rewrites happen before conversion, so the converter sees the changed values.
 */
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using ExcelDataReader;
using MqUtilsNET;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {
        /// <summary>
        /// Any exception is logged and thrown on, so the caller does not import a partly converted
        /// table. Without a rule there is nothing mapped to convert.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation            )
			{
            try
            {
                // An empty prefix turns off external ID rewriting; only a Students or Staff
                // Category default sets it.
                string staffTypePrepend = "";
                UserAccount.CategoryEnum category;
                // One converter is built for the whole table and given the rule, so every row and
                // column is converted under the same mapping.
                UserDataConverter userConverter = new UserDataConverter(session);
                userConverter.ImportRule = rule;

                // With a null rule the prefix stays empty and the row loop below is skipped as
                // well, so nothing is rewritten or converted.
                if (rule != null)
                {
                    //check if a category default value has been set, if so then check which category and use appropriate approach
                    DefaultValueField defaultCategoryField = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);
                    if (defaultCategoryField != null)
                    {

                        // Throws if the default value is not an integer; the catch below then
                        // throws it on before any row is converted.
                        category = (UserAccount.CategoryEnum)int.Parse(defaultCategoryField.DefaultValue);
                        // Any other category, such as Teacher, leaves the prefix empty and the IDs
                        // unchanged.
                        if (category == UserAccount.CategoryEnum.Students)
                            staffTypePrepend = "s";
                        else if (category == UserAccount.CategoryEnum.Staff)
                            staffTypePrepend = "t";
                    }

                }

                if (records != null && rule != null)
                {
                    //it is expected that the PowerSchool ID determines whether a record in PowerSchool is a student, teacher, etc.
                    //Here we get the MappedField that contains that ID
                    MappedField mappedExternalIDPowerSchool = null;
                    // The ID field is only looked up when a prefix exists, so a null here means
                    // every row keeps its ID as is.
                    if (staffTypePrepend != "")
                        mappedExternalIDPowerSchool = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();

                    foreach (DataRow dr in records.Rows)
                    {
                        if (mappedExternalIDPowerSchool != null)
                        {
                            string mappedExternalIDPowerSchoolValue = MqCenUtils.IfNull(dr[mappedExternalIDPowerSchool.ExternalFieldName]);
                            // Blank or null IDs are skipped so a lone prefix is never written into
                            // an empty cell; with a Students default, "1234" becomes "s1234".
                            if (mappedExternalIDPowerSchoolValue != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + mappedExternalIDPowerSchoolValue, MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                dr[mappedExternalIDPowerSchool.ExternalFieldName] = staffTypePrepend + mappedExternalIDPowerSchoolValue;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + staffTypePrepend + mappedExternalIDPowerSchoolValue, MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                            }

                        }

                        //need to convert short school name into full school name for lookup
                        if (schoolLocation != null)
                        {
                            // Every row gets the same full name from schoolLocation, whatever the
                            // cell held before.
                            MappedField mappedLocationName = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (mappedLocationName != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(dr[mappedLocationName.ExternalFieldName]), MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                string convertedSchoolName = schoolLocation.ResolveFullName(3);
                                dr[mappedLocationName.ExternalFieldName] = convertedSchoolName;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(dr[mappedLocationName.ExternalFieldName]), MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                            }

                            MappedField mappedHRTeacherLastName = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (mappedHRTeacherLastName != null)
                            {
                                string hrTeacherLastName = MqCenUtils.IfNull(dr[mappedHRTeacherLastName.ExternalFieldName]);
                                // An empty last name is left untouched, with no lookup.
                                if (hrTeacherLastName != "")
                                {
                                    string hrTeacherName = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + hrTeacherLastName, MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                    if (schoolLocation != null)
                                    {
                                        hrTeacherName = LookupTeacher(hrTeacherLastName, session, schoolLocation.ID);
                                    }
                                    // When LookupTeacher finds no match it returns "", so the cell
                                    // is cleared rather than keeping the last name.
                                    dr[mappedHRTeacherLastName.ExternalFieldName] = hrTeacherName;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(dr[mappedHRTeacherLastName.ExternalFieldName]), MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                }
                            }
                        }

                        //a staff type field in PowerSchool would need to be converted into a MqCen compatible type code
                        MappedField mappedCatField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        if (mappedCatField != null) {
                            // Checking the column first avoids reading a mapped field that this
                            // table does not contain.
                            if (VNDBUtils.VNDataRow.ColumnExists(dr, mappedCatField.ExternalFieldName)) {
                                string psStaffType = VNDBUtils.VNDataRow.Get(dr, mappedCatField.ExternalFieldName);
                                if (psStaffType != "")
                                {
                                    // Staff is the fallback for every non-empty value except "1":
                                    // "1" becomes the Teacher code, while "0", "2", "3" or any
                                    // other text becomes the Staff code.
                                    int mqCenType = (int)UserAccount.CategoryEnum.Staff;
                                    string mqCenTypeStr = mqCenType.ToString();
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + psStaffType, MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                    switch (psStaffType) {
                                        case "1":
                                            {
                                                mqCenType = (int)UserAccount.CategoryEnum.Teacher;
                                                mqCenTypeStr = mqCenType.ToString();
                                                break;
                                            }
                                    }
                                    // The cell now holds the category's integer value as a string.
                                    dr[mappedCatField.ExternalFieldName] = mqCenTypeStr;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(dr[mappedCatField.ExternalFieldName]), MqEventLog.EventLogLevel.Debug_Zero, "ConvertAll");
                                }
                            }
                        }

                        // Built only after all rewrites above, so it wraps the changed row values.
                        MappedDataRow mappedDataRow = new MappedDataRow(rule.MappedFields, dr);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Columns are matched to mapped fields by caption, ignoring case; an
                            // unmapped column passes a null mappedField to the converter.
                            var mappedField = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            userConverter.ConvertMappedDataRowColumn(col, mappedDataRow, mappedField);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Returns the name of the first user account matching the last name, the Teacher category
        /// and the location ID together, or "" when the last name is empty or nothing matches.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)
        {
            string foundTeacherName = "";

            if(teacherLastName != "")
            {
                UserAccount foundTeacher = session.UserAccounts.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName, UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Teacher, UserAccount.DtsFields.Location.Name, schoolLocation);
                if(foundTeacher != null)
                {
                    foundTeacherName = foundTeacher.Name;
                }

            }

            return foundTeacherName;

        }


        //staff types from PowerSchool
        private enum PSStaffType
        {
            /// <summary>
            /// Implicit numbering makes Staff 2, LunchStaff 3 and Substitute 4; only Teacher's 1
            /// matches a case in ConvertAll.
            /// </summary>
            NotAssigned = 0,
            Teacher = 1,
            Staff,
            LunchStaff,
            Substitute
        }
    }
}
