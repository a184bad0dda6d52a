/*
 * Adjusts imported user rows one mapped column at a time before they are stored. Department and
 * job title values can create the matching role when it does not exist yet, and values of choice
 * fields are replaced by the choice name found from an alias. ConvertMappedDataRowColumn is the
 * entry point for each column; it runs the role step first and the alias step second, and both
 * read and write the row cell named by the mapping's external field name. The remaining interface
 * members accept every source object and do no conversion of their own.
 */
using System;
using System.Data;
using System.Reflection;
using MqUtilsNET;
using MqCenCore;

namespace RecordImporter
{
    class UserDataConverter : IImportRecordConverter
    {
    private MqCensusSessionCore _session;

        public System.Collections.Generic.List<MqCenCore.MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels { get { return false; } }
        public MqCenCore.ImportRule ImportRule { get; set; }

        public UserDataConverter(MqCenCore.MqCensusSessionCore session)
        {
            _session = session;
        }

        public void ConvertMappedDataRowColumn(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField)
        {
            try
            {
                // The column, record, mapping and underlying DataRow must all be present;
                // otherwise the cell is left unchanged and nothing is logged. This check also
                // guarantees that the helper methods below receive a non-null mapping.
                if ((col != null) && (record != null) && (mappedField != null) && (record.VNDataRow.DataRow != null))
                {
                    MqEventLog.LogInformation($"Before convert,[{mappedField.ExternalFieldName}] value:{MqUtilsNET.MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName])}" );
                    //Converts Departments
                    if (mappedField.FieldID == UserAccount.DtsFields.Department.ID)
                    {
                        ConvertRecordField_Department(col, record, mappedField, ImportRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.JobTitle.ID)
                    {
                        ConvertRecordField_Job(col, record, mappedField, ImportRule);
                    }
                    //(Possibly) Convert choice values
                    ConvertMappedField_ChoiceValue(col, record, mappedField);
                    MqEventLog.LogInformation($"After convert,[{ mappedField.ExternalFieldName}] value:{MqUtilsNET.MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName])}" );
                }
            }
            catch (System.Exception ex)
            {
                // Errors from any step are logged and swallowed, so the row goes on with whatever
                // value the cell holds at that point.
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Department(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                // Nothing happens unless the mapping allows missing choice values to be created.
                if ((col != null) && (record != null) && mappedField.CreateChoiceValIfMissing)
                {
                    string roleName = MqUtilsNET.MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (roleName != "")
                    {
                        RolesMgr roleMgr = new RolesMgr(_session);
                        Role.Type roleType = Role.Type.Department;

                        // An unknown department is added, and the cell then holds the string form
                        // of what Add returns instead of the original name. An existing department
                        // keeps the name as it was read.
                        if (!roleMgr.Exists(roleType, roleName))
                        {
                            roleName = roleMgr.Add(roleType, roleName).ToString();
                        }
                    }
                    // The cell is rewritten even when the value is empty or the role already
                    // exists.
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = roleName;
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_Job(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, MqCenCore.ImportRule rule)
        {
            try
            {
                if ((col != null) && (record != null) && mappedField.CreateChoiceValIfMissing)
                {
                    string roleName = MqUtilsNET.MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (roleName != "")
                    {
                        RolesMgr roleMgr = new RolesMgr(_session);
                        // Same flow as the department conversion, but against job role entries.
                        Role.Type roleType = Role.Type.JobRole;

                        if (!roleMgr.Exists(roleType, roleName))
                        {
                            roleName = roleMgr.Add(roleType, roleName).ToString();
                        }
                    }

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = roleName;
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns false for every property and leaves the row untouched.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(System.Data.DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Accepts every source object.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

       
       

        /// <summary>
        /// Converts the vlaue in the Excel file to the value as the value is named in Lorviren It should mostly be
        /// used for ChoiceValues but if the case is there that the cell value is the alias of a CH value this method
        /// will set it to the actual value since Peltavik does not cope with ChValue Aliasses.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        private void ConvertMappedField_ChoiceValue(System.Data.DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField)
        {
            if ((col != null) && (record != null))
            {
                MqCenCore.VNProject prjUsers = _session.Projects.GetUsersProject();
                if (prjUsers != null)
                {
                    VNDBUtils.Field fld = prjUsers.Fields.GetField(mappedField.FieldID);
                    if (fld != null)
                    {
                        // Only Choice and MultiChoice fields of the users project are changed.
                        // Other field types, or a missing project or field, leave the cell alone.
                        if ((fld.DataType == VNDBUtils.DataType.Choice) || (fld.DataType == VNDBUtils.DataType.MultiChoice))
                        {
                            string chName = MqUtilsNET.MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                            if (chName != "")
                            {
                                int status;
                                string chNameFromAlias;
                                chNameFromAlias = fld.ChoiceValues.FirstNameFromAlias(chName, out status);
                                // The name is replaced only when the returned status is neither 0
                                // nor the not-found constant. For either of those two values, the
                                // cell keeps the value as read.
                                if ((status != 0) && (status != ConfigConstants.NotFoundAsMinus_5555))
                                {
                                    chName = chNameFromAlias;
                                }
                            }

                            // The value is written back even when it is unchanged.
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = chName;
                        }
                    }
                }
            }
        }



    }


}
