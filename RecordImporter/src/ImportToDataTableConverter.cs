namespace RecordImporter
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using MqCenCore;
    using MqUtilsNET;
    using RecordImporter.Enums;
    using VNDBUtils;

    /// <summary>
    /// takes a list of any type, or an XML structure, and converts it to a data table
    /// </summary>
    public class ImportToDataTableConverter
    {
        #region Public members

        /// <summary>
        /// An optional hook that can take over individual columns and rows. Null means a plain
        /// property-by-property copy.
        /// </summary>
        public IImportRecordConverter CustomConverter { get; set; }

        public bool ConvertPropertiesInLowerLevels;

        private DataTable _dataTable;

        #endregion

        #region Constructors

        public ImportToDataTableConverter(IImportRecordConverter converter = null)
        {
            this._dataTable = new DataTable();

            // Flattening of nested properties is off unless the converter asks for it.
            bool convertPropInLowerLevels = false;
            if (converter != null)
            {
                this.CustomConverter = converter;
                convertPropInLowerLevels = this.CustomConverter.ConvertPropertiesInLowerLevels;
            }

            this.ConvertPropertiesInLowerLevels = convertPropInLowerLevels;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Flattens a list of objects into one string-typed table. The columns come from the
        /// runtime type of the first item. Errors are logged, and the partly filled table is still
        /// returned.
        /// </summary>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
        {
            try
            {
                // A value of 0 or less means no item limit.
                int maximumItemsToProcess = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

                // The converter's required fields are added to the rule before the columns are
                // built, so they can be looked up later.
                this.AddMappedFieldsFromConverter(impRule);

                //create a datatable based on the object type
                PropertyInfo[] objectProps = sourceCollectionObjects[0].GetType().GetProperties();

                //// Get a list of all the object properties. For each super child, must check whether
                //// its type is string or another class (collection). If not string or scalar, 
                //// then must drill down into those child properties. 

                //expand = true. Recursive calls will be inside CreateDataTableStructure
                objectProps = this.CreateDataTableStructure(this._dataTable, objectProps, "");

                //process all the objects into rows
                int nrOfItems = 1;
                foreach (T sourceObj in sourceCollectionObjects)
                {
                    // Serializing every source object is costly, so it happens only at this one
                    // log level.
                    if (MqEventLog.CurrentLogLevel == 191)
                    {
                        string conv = VNString.JSON_Serialize(sourceObj);

                        MqEventLog.LogInformation("Converting source object:\n" + conv + "\nto a data row.", MqEventLog.EventLogLevel.Medium);
                    }

                    // The converter can reject a row. Rejected objects neither add a row nor
                    // advance the counter.
                    if (this.CustomConverter == null || this.CustomConverter.ValidateAddDataRow(sourceObj))
                    {
                        DataRow record = this._dataTable.NewRow();

                        //// This one is recursive, drills down into lower level objects if 
                        //// ConvertPropertiesInLowerLevels is TRUE. The usual case would be that 
                        //// ConvertPropertiesInLowerLevels is false b/c of for example, group member rows,
                        //// which types are MastRecord or MastCensusFamily objects. Don't want to convert those to a bang delimited collection type.

                        this.DataRow_LoadPropertyValues(record, objectProps, sourceObj, "");

                        MqEventLog.LogInformation("Converted source object " + nrOfItems + " to a data row.", MqEventLog.EventLogLevel.Medium);

                        this._dataTable.Rows.Add(record);

                        // This counts accepted rows only. It starts at 1, so after the Nth
                        // accepted row it equals N + 1.
                        nrOfItems++;
                    }

                    // Example: with MaximumItems = 500, the loop stops right after the 500th
                    // accepted row (the counter is 501). Rejected objects do not count toward the
                    // limit.
                    if (nrOfItems > maximumItemsToProcess && maximumItemsToProcess > 0)
                    {
                        MqEventLog.LogInformation("Exiting the import because there's a limit of " + maximumItemsToProcess, MqEventLog.EventLogLevel.Critical);
                        break;
                    }
                }

                /// If a custom converter is implemented for this kind of rule, convert those data rows: 
                this.ConvertDataRows(this._dataTable, impRule);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return this._dataTable;
        }

        /// <summary>
        /// Returns a type string depending on whether the value is null, a list type, string, or w/e
        /// This is necessary since you can't do a switch statement on a type. Tried to do it, but it wouldn't compile. 
        /// </summary>
        /// <param name="value">Any value</param>
        /// <returns></returns>
        public static PropertyValueType GetValueType(object value)
        {
            // A null value throws here. The only caller in this file checks for null first.
            Type derivedType = value.GetType();

            // The list check comes first, so a collection is never classified by its element or
            // runtime type.
            if (ObjectPropertiesCollection.IsList(value))
            {
                return PropertyValueType.CollectionType;
            }
            else if (value.GetType() == typeof(DateTime))
            {
                return PropertyValueType.DateTimeType;
            }
            else if (value.GetType() == typeof(int))
            {
                return PropertyValueType.IntegerType;
            }
            else if (value.GetType() == typeof(string))
            {
                return PropertyValueType.StringType;
            }
            return PropertyValueType.Unknown;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fills one row from the property list. parentName builds dotted column names, such as
        /// "Address.City", that match the columns made by CreateDataTableStructure.
        /// </summary>
        private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName)
        {
            foreach (var prop in props)
            {
                bool handledByConverter = false; //default

                if (this.CustomConverter != null)
                {
                    // When the converter reports that it handled a property, the default
                    // conversion below is skipped for that property.
                    handledByConverter = this.CustomConverter.ConvertSourceValueToDataRowColumn(row, prop, sourceObj);
                }

                //User defined converter did not handle it.
                if (!handledByConverter)
                {
                    // Properties that are neither strings nor value types (such as DateTime) are
                    // expanded into sub-properties only when flattening is on. Otherwise they are
                    // treated as one scalar column.
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && this.ConvertPropertiesInLowerLevels)
                    {
                        var subprops = prop.PropertyType.GetProperties();
                        if (subprops != null)
                        {
                            string nextLevelName = prop.Name;

                            if (parentName != "")
                            {
                                nextLevelName = parentName + "." + nextLevelName;
                            }
                            // The source object stays the root object. The dotted name carries the
                            // path down to the nested value.
                            this.DataRow_LoadPropertyValues(row, subprops, sourceObj, nextLevelName);

                        }
                    }
                    else
                    { //it's a scalar.

                        string datarowColName = prop.Name;

                        MqEventLog.LogInformation("Converting property " + datarowColName + " normally.", MqEventLog.EventLogLevel.Medium);

                        if (parentName != "")
                        {
                            datarowColName = parentName + "." + datarowColName;
                        }

                        // Properties with no matching column are skipped. This happens, for
                        // example, for nested types skipped during structure creation because they
                        // have no properties.
                        if (this.FieldExists(row, datarowColName))
                        {
                            // The value is fetched by column name, which is the full dotted path,
                            // not through the PropertyInfo.
                            object propVal = ObjectPropertiesCollection.GetPropValue(datarowColName, sourceObj);

                            if (propVal != null)
                            {
                                switch (ImportToDataTableConverter.GetValueType(propVal))
                                {
                                    case PropertyValueType.CollectionType:
                                        // Only the first element of a collection is kept in the
                                        // cell.
                                        row[datarowColName] = ObjectPropertiesCollection.FirstInCollection(sourceObj, prop, propVal);
                                        break;
                                    case PropertyValueType.DateTimeType:
                                        // Dates are stored as short date strings using the current
                                        // culture, so the cell format depends on the machine's
                                        // locale.
                                        row[datarowColName] = ((DateTime)propVal).ToShortDateString();
                                        break;
                                    case PropertyValueType.IntegerType:
                                        row[datarowColName] = (int)propVal;
                                        break;
                                    case PropertyValueType.StringType:
                                        //// object to string:
                                        row[datarowColName] = propVal.ToString();
                                        break;
                                    // Values of other types, such as bool or long, leave the cell
                                    // unset (DBNull).
                                    case PropertyValueType.Unknown:
                                        MqEventLog.LogInformation(datarowColName + " is type unknown.", MqEventLog.EventLogLevel.Normal);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                if (this.FieldExists(row, datarowColName))
                                {
                                    // A null value becomes an empty string instead of DBNull, so
                                    // later string reads see "".
                                    row[datarowColName] = string.Empty;
                                }
                            }

                            MqEventLog.LogInformation("Property " + datarowColName + " converted to: " + row.Get(datarowColName), MqEventLog.EventLogLevel.Medium);

                        }
                        else
                        {
                            MqEventLog.LogInformation(datarowColName + " does not exist in the data table.", MqEventLog.EventLogLevel.Medium);
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the row's table has the column. Any exception is treated as "not found".
        /// </summary>
        private bool FieldExists(DataRow row, string fieldName)
        {
            bool found = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    found = true;
                }
            }
            catch
            {
                found = false;
            }

            return found;
        }

        /// <summary>
        /// Recursive method to create a flat structure of datacolumns to allow us to create a flat dataset out of a complex
        /// object with many nested objects and collections. 
        /// </summary>
        /// <param name="dataTable">The string dataTable to fill with columns based on the object properties.</param>
        /// <param name="props">The object properties to be added to the dataTable. This can be different from objectProps sent in as parameter
        /// to the root object's list of properties. </param>
        /// <param name="parentName">The name of the parent to include in the sub property object</param>
        /// <returns>The object properties that were passed in.</returns>
        private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {
            // Builds the flat column set, recursing into nested types with dotted names. It
            // returns the props passed in, so the caller keeps the top-level list.
            if (props != null)
            {
                MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ", MqEventLog.EventLogLevel.Medium);

                //mandatory: ID must be in the structure
                DataColumn IDcol = new DataColumn("tSID");
                // Every table gets a string "tSID" column, even if the source type has no such
                // property. The check stops a second add during recursion.
                IDcol.DataType = typeof(string);
                if (!dataTable.Columns.Contains(IDcol.ColumnName))
                {
                    dataTable.Columns.Add(IDcol);
                }

                foreach (PropertyInfo prop in props)
                {
                    MqEventLog.LogInformation("Processing property: " + prop.Name + ", Type: " + prop.PropertyType.ToString(), MqEventLog.EventLogLevel.Medium);

                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && this.ConvertPropertiesInLowerLevels)
                    {
                        var subprops = prop.PropertyType.GetProperties();
                        // A nested type with no public properties adds no columns at all.
                        if (subprops != null && subprops.Length > 0)
                        {
                            string nextLevelName = prop.Name;
                            if (parentName != "")
                            {
                                nextLevelName = parentName + "." + nextLevelName;
                            }

                            subprops = this.CreateDataTableStructure(dataTable, subprops, nextLevelName);
                        }
                    }
                    else
                    {
                        string datarowColName = prop.Name;
                        if (parentName != "")
                        {
                            datarowColName = parentName + "." + datarowColName;
                        }

                        ImportToDataTableConverter.AddColumn(dataTable, datarowColName);
                    }
                }

                // Converter-required columns are re-checked at every recursion level. AddColumn
                // skips names that already exist, so this adds nothing twice.
                if (this.CustomConverter != null && this.CustomConverter.RequiredMappedFields != null)
                {
                    foreach (MappedField mappFld in this.CustomConverter.RequiredMappedFields)
                    {
                        ImportToDataTableConverter.AddColumn(dataTable, mappFld.ExternalFieldName);
                    }
                }
            }

            return props;
        }

        /// <summary>
        /// Try to cast an object of any type to the desired type. If cannot cast, then return false.
        /// </summary>
        /// <typeparam name="T">Type that the object should be converted to.</typeparam>
        /// <param name="obj">Source object. For example, if T is string, the the source</param>
        /// <param name="result">returning value.</param>
        /// <returns>true if the object passed can be cast to the given type.</returns>
        private static bool TryCast<T>(object obj, out T result)
        {
            // Returns the value cast to T when the object is of that type. Otherwise it returns
            // default(T) and false.
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// Extend the data table columns. 
        /// </summary>
        /// <param name="dataTable">Target data table.</param>
        /// <param name="colName">Column to be created/added.</param>
        private static void AddColumn(DataTable dataTable, string colName)
        {
            // Adding an existing name would throw, so duplicate names are ignored. Column names
            // are compared case-insensitively unless case differs only.
            if (!dataTable.Columns.Contains(colName))
            {
                var col = new DataColumn(colName);

                MqEventLog.LogInformation("Adding " + colName + " to the data table", MqEventLog.EventLogLevel.Medium);
                // Every added column is string-typed, so converters should write strings or values
                // convertible to string.
                col.DataType = typeof(string);
                dataTable.Columns.Add(col);
            }
        }

        /// <summary>
        /// By means of the converter, will be changing values per each column. So a column "office phone"
        /// may come back with a value of "123-456-7890 x 1234", and the converter will set another value to the record
        /// (record extension) such as 
        /// Work Phone: 123-456-7890
        /// Extension: 1234
        /// </summary>
        /// <param name="records">Datatable that has source values and also has extra columns that may be needed</param>
        /// <param name="impRule">The import rule containing the converter (if any) and the extra columns/properties that may be needed.</param>
        private void ConvertDataRows(DataTable records, ImportRule impRule)
        {
            try
            {
                string logMsg = "Optional conversion of values in the data rows.";

                // Without a converter the rows are left as copied. Only a log line is written.
                if (records != null && this.CustomConverter != null)
                {
                    logMsg += "# Rows: " + records.Rows.Count;
                    int record = 1;
                    foreach (DataRow row in records.Rows)
                    {
                        var mappedRow = new MappedDataRow(impRule.MappedFields, row);

                        foreach (DataColumn col in records.Columns)
                        {
                            // Columns are matched to mapped fields by case-insensitive name. The
                            // first match wins. The converter is still called when no match
                            // exists, with a null field.
                            var mappedField = impRule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            if (mappedField == null)
                            {
                                logMsg += "\nNo mapped field found for data column " + col.Caption;
                            }

                            this.CustomConverter.ConvertMappedDataRowColumn(col, mappedRow, mappedField);

                            // Only the first 10 records add per-column log text, which keeps the
                            // message small on large imports.
                            if (record <= 10)
                            {
                                logMsg += "\nProcessed column [" + col.Caption + "] of record " + record;
                            }
                        }

                        record++;
                    }
                }

                MqEventLog.LogInformation(logMsg, MqEventLog.EventLogLevel.Medium);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        private void AddMappedFieldsFromConverter(ImportRule impRule)
        {
            try
            {
                if (this.CustomConverter != null && this.CustomConverter.RequiredMappedFields != null)
                {
                    foreach (var mappFld in this.CustomConverter.RequiredMappedFields)
                    {
                        //// you will be indexing these mapped fields so it's important to store them all
                        if (impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower() && m.FieldID == mappFld.FieldID) == null)
                        {
                            impRule.MappedFields.Add(mappFld);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        #endregion
    }

}
