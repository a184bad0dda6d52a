/*
 * Looks up tblDts records by one or more unique-value fields and reports which input values
 * matched, which did not and which a filter excluded. FindIDs gives this to COM callers as one
 * delimited string. FindRecordByLocation returns a typed result limited to locations under a
 * chosen one, which GetLocations finds in the users store. Initialize must run first, because both
 * lookups read the current project from the stored session. FindRecordByLocation replaces the
 * shared _projectManager before GetLocations uses it.
 */
using ADODB;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenInt;
using MqCenUtilsNET;
using MqCenUtils = MqCenUtilsNET.MqCenUtils;
using MqDBTools404;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CensusCore
{
    [ComVisible(true)]
    public class RecordFinder
    {
        /// <summary>
        /// Session stored by Initialize; both finders read the current project from it.
        /// </summary>
        private MqCenX20.IMqCenApp m_oCenApp;
        /// <summary>
        /// Rebuilt by each FindRecordByLocation call just before GetLocations, which depends on it.
        /// </summary>
        private ProjectManager _projectManager;

        [ComVisible(true)]
        public bool Initialize(MqCenX20.IMqCenApp oCenApp)
        {
            //[in] CenApp object 
            try
            {
                // Only stores the reference without checking it, so a null session shows up later
                // as a failure inside the finders.
                m_oCenApp = oCenApp;
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Finds the nID for a unique value in the specified fields
        /// </summary>
        /// <returns>Delimited output of the entity IDs*|*found values*|*not found values*|*filtered out values</returns>
        [ComVisible(true)]
        public string FindIDs(string sUniqueFieldNames, string sUniqueFieldVals, string sInputDelim = ";", string sOutputDelim = ";", string sIncludeOnlyFilter = "")
        {
            try
            {
                string sResult = "";
                ADODB.Recordset rs;
                object oRecordsAffected;
                MqDBTools404.cenDSConnectionReturnEnum rc = MqDBTools404.cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                string sVals = "";
                string sIDs = "";
                string sNotfoundVals = "";
                string sDupVals = "";
                string sSuccessVals = "";
                string sSQL = "";
                string sSelectCols = "";
                string sWhereClause = "";
                // The @ prefix on a variable name has no effect, so both delimiters are used
                // exactly as passed.
                string sCleanInputDelim = @sInputDelim;
                string sCleanOutputDelim = @sOutputDelim;

                string[] arrDelim = { sCleanInputDelim };
                string[] arrDelOutput = { sCleanOutputDelim };

                // Values are split on the whole delimiter string, dropping empty pieces, while
                // field names are always split on semicolons whatever sInputDelim is.
                string[] arrSourceVals = sUniqueFieldVals.Split(arrDelim, StringSplitOptions.RemoveEmptyEntries);
                string[] arrFilterVals = new string[0];
                string[] arrDupVals = new string[0];

                string[] arrUniqueFldNames = sUniqueFieldNames.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // Each value is quoted for SQL with single quotes doubled; for example, O'Hara;X1
                // becomes 'O''Hara','X1'.
                for (int i = 0; i < arrSourceVals.Length; i++)
                {
                    sVals += "'" + arrSourceVals[i].Replace("'", "''") + "',";
                }

                if (sVals != "") // Chop off the last comma
                {
                    sVals = sVals.TrimEnd(',');
                }

                // Build select col & where clauses
                for (int i = 0; i < arrUniqueFldNames.Length; i++)
                {
                    // Field names are bracketed with closing brackets doubled, and the where
                    // clause ORs one IN list per field, so fields Serial;Tag give [Serial] IN(...)
                    // OR [Tag] IN(...) and a value can match in either field.
                    sSelectCols += "[" + arrUniqueFldNames[i].Replace("]", "]]") + "],";

                    if (sWhereClause != "")
                        sWhereClause = sWhereClause + " OR ";

                    sWhereClause = sWhereClause + "[" + arrUniqueFldNames[i].Replace("]", "]]") + "] IN(" + sVals + ")";
                }

                if (sSelectCols != "") // Chop off the last comma
                {
                    sSelectCols = sSelectCols.TrimEnd(',');
                }

                // When a filter is given, a first query finds rows that match the values but fail
                // the filter. Their matching values go into sDupVals, the fourth output section,
                // and into arrFilterVals, which later keeps them out of the found and not-found
                // lists.
                if (sIncludeOnlyFilter != "")
                {
                    // First check which records are in the system but filtered out
                    sSQL = "SELECT " + sSelectCols + " FROM [tblDts] WHERE (" + sWhereClause + ") AND NOT (" + sIncludeOnlyFilter + ")";
                    MqEventLog.LogInformation("VNIssueFinder.FindIDs - sSQL:" + sSQL, MqEventLog.EventLogLevel.Debug);

                    rs = MqCenUtils.GetDataStore(m_oCenApp.CurrentProject.DataStores, MqDBTools404.cenDataStoreType.cenDat).GetConnection(ref rc).Execute(sSQL, out oRecordsAffected, (int)cenRecordsetOptionEnum.cenAsyncFetchNonBlocking);

                    if (!rs.EOF)
                    {
                        while (!rs.EOF)
                        {
                            for (int i = 0; i < arrUniqueFldNames.Length; i++)
                            {
                                string sFldName = arrUniqueFldNames[i];
                                // Only fields whose value is among the inputs, ignoring case, are
                                // recorded, because a row matched through one field can hold an
                                // unrelated value in another.
                                if (arrSourceVals.Contains(MqCenUtils.IfNull(rs.Fields[sFldName]), StringComparer.OrdinalIgnoreCase))
                                {
                                    sDupVals += MqCenUtils.IfNull(rs.Fields[sFldName]) + sCleanOutputDelim;
                                }
                            }

                            rs.MoveNext();
                        }

                        arrFilterVals = sDupVals.Split(arrDelOutput, StringSplitOptions.RemoveEmptyEntries);
                    }
                    rs.Close();
                }

                // Now search for the actual values
                sSQL = "SELECT [nID], " + sSelectCols + " FROM [tblDts] WHERE (" + sWhereClause + ")";
              
                                 // This second query carries no filter clause; instead, values
                                 // found by the filter query are skipped in the loop below. nID is
                                 // selected so that matches can be reported by ID.
                                 MqEventLog.LogInformation("VNIssueFinder.FindIDs - sSQL2: " + sSQL, MqEventLog.EventLogLevel.Debug);
                
                                 rs = MqCenUtils.GetDataStore(m_oCenApp.CurrentProject.DataStores, MqDBTools404.cenDataStoreType.cenDat).GetConnection(ref rc).Execute(sSQL, out oRecordsAffected, (int)cenRecordsetOptionEnum.cenAsyncFetchNonBlocking);
                
                                 if (!rs.EOF)
                                {
                                    while (!rs.EOF)
                                    {
                                        for (int i = 0; i < arrUniqueFldNames.Length; i++)
                                        {
                                            string sFldName = arrUniqueFldNames[i];
                                            if (arrSourceVals.Contains(MqCenUtils.IfNull(rs.Fields[sFldName]), StringComparer.OrdinalIgnoreCase))
                                            {
                                                string sVal = MqCenUtils.IfNull(rs.Fields[sFldName]);
                                                // A value is accepted only if it is non-empty and
                                                // not filtered out. Each accepted field match
                                                // appends the row's nID and the value together, so a
                                                // row matching in two fields adds its ID twice and
                                                // the two lists stay aligned by position.
                                                if (sVal != "" && !(arrFilterVals.Contains(sVal, StringComparer.OrdinalIgnoreCase)))
                                                {
                                                    sIDs += MqCenUtils.IfNullL(rs.Fields["nID"]) + sCleanOutputDelim;
                                                    sSuccessVals += MqCenUtils.IfNull(rs.Fields[sFldName]) + sCleanOutputDelim;
                                                }
                                            }

                                        }
                          
                                        rs.MoveNext();
                                }

                                    // Here arrDupVals holds the accepted values and is used only
                                    // to tell which inputs were found.
                                    arrDupVals = sSuccessVals.Split(arrDelOutput, StringSplitOptions.RemoveEmptyEntries);
                                }

                                rs.Close();
                
                
                // An input is not found when it was neither accepted nor filtered out, with case
                // ignored, so input abc matched by stored ABC counts as found.
                for (int i = 0; i < arrSourceVals.Length; i++)
                {
                    string sSourceVal = arrSourceVals[i];
                    if (!arrDupVals.Contains(sSourceVal, StringComparer.OrdinalIgnoreCase) && !arrFilterVals.Contains(sSourceVal, StringComparer.OrdinalIgnoreCase))
                    {
                        sNotfoundVals += sSourceVal + sCleanOutputDelim;
                    }
                }

                // remove delims
                if (sIDs != "")
                {
                    // TrimEnd treats the delimiter as a set of characters and strips any trailing
                    // run of them, so with ;| it removes trailing ; and | characters in any order.
                    sIDs = sIDs.TrimEnd(sCleanOutputDelim.ToCharArray());
                }
                if (sSuccessVals != "")
                {
                    sSuccessVals = sSuccessVals.TrimEnd(sCleanOutputDelim.ToCharArray());
                }
                if (sNotfoundVals != "")
                {
                    sNotfoundVals = sNotfoundVals.TrimEnd(sCleanOutputDelim.ToCharArray());
                }
                if (sDupVals != "")
                {
                    sDupVals = sDupVals.TrimEnd(sCleanOutputDelim.ToCharArray());
                }
                // The sections are joined by *|* in the order IDs, found values, not-found values,
                // filtered values. For example, inputs A;B;C on one field, where A sits at nID 5
                // and C is filtered out, give 5*|*A*|*B*|*C.
                sResult = sIDs + "*|*" + sSuccessVals + "*|*" + sNotfoundVals+ "*|*" + sDupVals;

                MqEventLog.LogInformation("VNIssueFinder.FindIDs - sResult: " + sResult, MqEventLog.EventLogLevel.Debug);

                return sResult;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Any failure, including a missing session, gives an empty string instead of the
                // four-part result.
                return "";
            }
        }

        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            var RESULT = new OperationResult<FindIdResponse>();
            var sVals = "";
            var SELECT = new StringBuilder();
            string sSQL = string.Empty;
            var response = new List<Asset>();
            var idsForValidation = new List<string>();
            var sWhereClause = "";          

            try
            {
                // A new project manager over the current project, with a fresh session wrapper,
                // replaces any earlier one; GetLocations runs straight after and uses it.
                _projectManager = new ProjectManager(m_oCenApp.CurrentProject, new CensusSessionCore());
                var subLocations = GetLocations(request);
                foreach (var vals in request.UniqueFieldValues)
                {
                    // Values are kept upper-cased and trimmed for matching against result rows,
                    // while the SQL list gets the raw value with quotes doubled.
                    idsForValidation.Add(vals.ToUpper().Trim());
                sVals += "'" + vals.Replace("'", "''") + "',";
            }

            if (sVals != string.Empty )
            {
                // Chop off the last comma
                sVals = sVals.TrimEnd(',');
            }

                var sSelectCols = "";
            foreach (var fields in request.UniqueFieldNames)
            {
                    fields.ToUpper().Trim();
                    sSelectCols += "[" +  fields.Replace("]", "]]") + "],";

                if (sWhereClause != "")
                    sWhereClause = sWhereClause + " OR ";

                    // The whole IN list is upper-cased, so serial ab12 is searched for as 'AB12'.
                    sWhereClause = sWhereClause + "[" + fields.Replace("]", "]]") + "] IN(" + sVals.ToUpper() + ")";
                }

                if (sSelectCols != "") // Chop off the last comma
            {
                sSelectCols = sSelectCols.TrimEnd(',');
            }

                SELECT.Append("SELECT [nID], ");
                SELECT.Append(sSelectCols);
                SELECT.Append(" FROM [tblDts] WHERE (");
                SELECT.Append(sWhereClause);
                SELECT.Append(")");
                // WhereFilter is negated, so it names the records to exclude; a filter of
                // Status='Closed' keeps only rows where that is not true.
                if (!string.IsNullOrEmpty(request.WhereFilter))
                {
                    SELECT.Append(" AND NOT (");
                    SELECT.Append(request.WhereFilter);
                    SELECT.Append(")");
                }
                // The query text is captured before the location restriction is added, so sSQL
                // later finds matches in any location.
                sSQL = SELECT.ToString();
                // The restriction uses the comma list of location IDs returned by GetLocations.
                SELECT.Append(" AND Asset_Location IN (");
                SELECT.Append(subLocations);
                SELECT.Append(")");
                MqEventLog.LogInformation("VNIssueFinder.FindIDs - sSQL:" + SELECT.ToString(), MqEventLog.EventLogLevel.Debug);

         
                using(var ds = _projectManager.ExecuteQuery(SELECT.ToString()))
                { 

                RESULT.Data = new FindIdResponse();
                    // Rows with an empty first field are skipped. The first field name is read as
                    // the serial number and the second as the tag, so UniqueFieldNames needs at
                    // least two entries. Each kept row adds its ID and an Asset, and removes its
                    // serial and tag from the values still waiting for validation.
                    foreach (DataRow r in ds.Tables[0].Rows)
{ 
                    if (r[(request.UniqueFieldNames).ElementAt(0)].ToString() != string.Empty) {
                        RESULT.Data.IdCollection.Add(r["nId"]);
                        var record = new Asset() {
                            nId = Convert.ToInt32(r["nId"].ToString()),
                            SerialNumber = r[(request.UniqueFieldNames).ElementAt(0)].ToString().ToUpper().Trim(),
                            Tag = r[(request.UniqueFieldNames).ElementAt(1)].ToString().ToUpper().Trim()
                };
                        RESULT.Data.ValueCollection.Add(record);
                        // RemoveAll drops every copy of the value at once, so inputs repeated in
                        // the request are cleared together.
                        if (idsForValidation.Contains(record.SerialNumber))
                        { idsForValidation.RemoveAll(v => v == record.SerialNumber); }
                        if (idsForValidation.Contains(record.Tag))
                        { idsForValidation.RemoveAll(v => v == record.Tag); }
                    }
                }
                }

                // The same match without the location restriction shows which leftover values
                // exist somewhere outside the chosen locations.
                using (var dsFilter = _projectManager.ExecuteQuery(sSQL))
                {
                    foreach (DataRow r in dsFilter.Tables[0].Rows)
                        if (r[(request.UniqueFieldNames).ElementAt(0)].ToString() != string.Empty)
                        {
                            response.Add(new Asset()
                            {
                                nId = Convert.ToInt32(r["nId"].ToString()),
                                SerialNumber = r[(request.UniqueFieldNames).ElementAt(0)].ToString().ToUpper().Trim(),
                                Tag = r[(request.UniqueFieldNames).ElementAt(1)].ToString().ToUpper().Trim()
                            });
                        }
                }
                

                // A leftover value that matches a serial or tag elsewhere goes to
                // NotFoundCollection, and one matching nothing goes to NotAvaliableCollection;
                // input X1 present only in another location lands in NotFoundCollection.
                foreach (var value in idsForValidation)
                {
                    if (response.Where(x => x.SerialNumber == value.ToUpper().Trim() || x.Tag == value.ToUpper().Trim()).Count() > 0)
                    {
                        RESULT.Data.NotFoundCollection.Add(value);
                    }
                    else
                    {
                        RESULT.Data.NotAvaliableCollection.Add(value);
                    }
                }
                // Repeated inputs can reach NotFoundCollection more than once, so it is
                // de-duplicated; NotAvaliableCollection is left as it is.
                RESULT.Data.NotFoundCollection = RESULT.Data.NotFoundCollection.Distinct().ToList();

                RESULT.Result = true;
            }
            catch (Exception ex)
            {
                // On any failure, including an exception rethrown by GetLocations, Data is dropped
                // and the message becomes an error code under the ProjectManager id.
                RESULT.Data = null;
                RESULT.Result = false;
                RESULT.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.ProjectManager, ex.Message);
            }
            return RESULT;
        }

        /// <summary>
        /// Upper-cases and then trims, so " ab1 " becomes "AB1".
        /// </summary>
        private static string CleanString(string str)
        {
            str = str.ToUpper();
            str = str.Trim();
            return str;
        }

        private string GetLocations(FindIdRequest request)
        {
            string subLocations = string.Empty;
            string locationResult = string.Empty;
            string[] locationArray;
            string separator = "\\";
            var SELECT = new StringBuilder();
            try
            {

            // The first query reads the name of request.Location from the users store; if no row
            // comes back, the Rows[0] read throws.
            SELECT.Append("SELECT [tName]");
            SELECT.Append("FROM [Location] ");
            SELECT.Append("WHere nID = ");
            SELECT.Append(request.Location);

	    using (var ds = _projectManager.ExecuteQuery(SELECT.ToString(), cenDataStoreType.cenUsers))
		    {
			    locationResult = ds.Tables[0].Rows[0]["tName"].ToString();
		    }
           
            // The name is split on backslashes, and the part at LocationLevel, counted from 1,
            // becomes a LIKE pattern; for example, North\Site4\Room2 at level 2 gives '%Site4%'.
            locationArray = locationResult.Split(separator.ToCharArray()) ;
            SELECT.Clear();
            SELECT.Append("SELECT nID ");
            SELECT.Append("FROM [Location] ");
            SELECT.Append("Where tName Like ");
            SELECT.Append("'%");
            SELECT.Append(locationArray[request.LocationLevel - 1].Replace("'", "''"));
            // Only locations whose name contains that part and whose ID is at or above the chosen
            // one qualify, in ID order. The chosen location itself always qualifies, and the
            // result is a comma list such as 14,15,22.
            SELECT.Append("%' and nID >= ");
            SELECT.Append(request.Location);
            SELECT.Append(" order by nID");
	        using (var dsLocation = _projectManager.ExecuteQuery(SELECT.ToString(), cenDataStoreType.cenUsers))
		    {
               foreach (DataRow r in dsLocation.Tables[0].Rows)
                    {
                        subLocations += r["nID"] + ",";
                    }
            }           

        }
        catch (Exception ex)
        {
            // Exceptions go back to FindRecordByLocation, whose catch turns them into an error
            // code.
            throw ex;
        }
        return subLocations.TrimEnd(',');
        }
    }
}
