/*
 * Serves HTTP actions that read and change records in census projects: locating, adding,
 * bulk-updating, deleting and confirming records, checking assets in and out, building containers,
 * recording device positions, and returning list, JSON or templated XML data. Most actions get the
 * caller's session with WebSessionProxy.Get(Request), open a project by name, ID or template, work
 * through its Records collection, then call WebSessionProxy.OnEndRequest(Request). Failures are
 * caught, logged through MqEventLog and reported through an OperationResult's Result flag and
 * ErrorCodes, returned as an object, a JSON action result or a serialized string. DeviceMonitor
 * opens its own trusted session and closes it with CloseSession. GetDataXML and GetDataSQL share
 * the process-wide GlobalState.WebFieldSQLs cache of per-view SQL.
 */
using Entities;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Mvc;
using VNDBUtils;
using DtsFields = MqCenCore.Asset.DtsFields;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Holds no per-request fields; each action rebuilds its session and project from the current
    /// Request, so actions do not depend on one another's call order.
    /// </summary>
    public class ServiceCoreController : Controller
    {
        /// <summary>
        /// Row cap GetList uses when the request gives no positive MaxRecords; a request with
        /// MaxRecords 0 gets TopN 500.
        /// </summary>
        private const int MAX_RECORDS_LIST = 500;

        /// <summary>
        /// Nothing to set up; all state comes from the request and the session proxy.
        /// </summary>
        public ServiceCoreController()
        {
        }

        /// <summary>
        /// Validates the request, then in an asset project uses VNIssueFinder to find record IDs by
        /// location and stamps each found record's LastAudit with the current time. The finder's
        /// OperationResult becomes the response, returned as JSON. A non-asset project or a null
        /// session leaves the freshly built result unchanged.
        /// </summary>
        [Route("Resources/FindRecordsByLocation")]
        [HttpPost]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            var oResult = new OperationResult<FindIdResponse>();

            try
            {
                // Validate is run a second time in the else branch to fetch its messages for the
                // error code.
                if (request.Validate().IsOk)
                {
                    //Open the session of the signed-in user
                    MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);

                    // With no session nothing is looked up or updated, and the response is the
                    // empty result built above.
                    if (objCenSession != null)
                    {
                        VNProject objProj = objCenSession.OpenProject(request.ProjectName);
                        // Built before the template check but only filled and used for asset
                        // projects.
                        FieldValueCollection fieldValues = new FieldValueCollection(objProj);

                        if (objProj.TemplateID == VNProject.ProjTemplate.Assets)
                        {
                            //Asset project
                            fieldValues.Add(DtsFields.LastAudit, DateTime.Now);
                            // The finder must be initialized with the session's application object
                            // before FindRecordByLocation is called.
                            VNIssueFinder finder = new VNIssueFinder();
                            finder.Initialize(objCenSession.CenSessionApp);
                            // Replaces oResult wholesale, so Result, Data and ErrorCodes all come
                            // from the finder, and the loop below depends on Data.IdCollection
                            // being filled.
                            oResult = finder.FindRecordByLocation(request);                       

                            // Every matched record gets the same LastAudit value, taken once
                            // before the search started.
                            foreach (object oRecordId in oResult.Data.IdCollection)
                            {
                                // IfNullL turns the boxed ID from the collection into the integer
                                // the lookup needs.
                                DtsRecord objRecord = objProj.Records.GetRecord(oRecordId.IfNullL(), false);

                                objRecord.Update(fieldValues);
                            }
                        }
                    }
                }
                else
                {
                    // Invalid input skips the session entirely and reports the validation messages
                    // as a Json error code.
                    oResult.Result = false;
                    oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, request.Validate().Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            finally
            {
                // Being in finally, the session is ended on the valid, invalid and exception paths
                // alike.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }

            // AllowGet is passed although the action accepts only POST.
            return Json(oResult, JsonRequestBehavior.AllowGet);
        }




        /// <summary>
        /// Loads the posted field values into the project's save collection and applies them to
        /// every listed record in one Records.Update call. Result starts true and is cleared only
        /// if an exception is thrown; the object itself is returned rather than a serialized
        /// string.
        /// </summary>
        [HttpPost]
        public OperationResult UpdateFields(DTSRecordsRequest request)
        {
            OperationResult<string> oResult = new OperationResult<string>();
            try
            {
                oResult.Result = true;
                // Logs the entire request as JSON, only at the detailed debug level.
                MqEventLog.LogInformation("Updating records with request:" + VNString.JSON_Serialize(request),MqEventLog.EventLogLevel.DetailedDebugInfo);

                MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);

                VNProject p = objCenSession.OpenProject(request.ProjectID);

                // FieldValuesToSave supplies the project's save collection, which Load then fills
                // from the request's values.
                FieldValueCollection fieldValues = p.FieldValuesToSave();
                fieldValues.Load(request.FieldValues);

                // One call updates all records, so the same values land on each ID in RecordIDs.
                p.Records.Update(request.RecordIDs.ToArray(), fieldValues);
                // Sits inside try, so an exception skips ending the session.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
                // Errors from this action are tagged DtsRecord rather than Json.
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.DtsRecord, ex.Message);
            }
            return oResult;
        }


        //Operations
        [Authorize]
        [HttpPost]
        public int Add(string project, RequestEntities.DtsRecordAdd request)
        {
            //Initilize variables
            int newRecordID = 0;
            // Creates one record and returns its new ID, or 0 when nothing was created. Asset
            // projects need both an asset type and an allocated person: AssetAllocator picks or
            // creates the record by its allocation rule, and the posted values are then written
            // over it. Other projects create the record straight from the posted values. Failures
            // are only logged, never reported to the caller.
            try
            {

                // The identity lines below are diagnostic logging only and do not affect what gets
                // created.
                MqEventLog.LogInformation("In Add, proj =" + project,MqEventLog.EventLogLevel.DetailedDebugInfo);

                // Logs the same user name reached through two routes, at the UserActivity level.
                MqEventLog.LogInformation("ControllerContext.RequestContext.HttpContext.User.Identity.Name:" + ControllerContext.RequestContext.HttpContext.User.Identity.Name,MqEventLog.EventLogLevel.UserActivity);
                MqEventLog.LogInformation("HttpContext.User.Identity.Name:" + HttpContext.User.Identity.Name, MqEventLog.EventLogLevel.UserActivity);
                try // only logged: Mono has no Windows logon identity (NotImplementedException), and it may have no Name claim
                {
                MqEventLog.LogInformation("LogonUserIdentity.Name:" + Request.LogonUserIdentity.Name, MqEventLog.EventLogLevel.UserActivity);
                MqEventLog.LogInformation("LogonUserIdentity.User.Value:" + Request.LogonUserIdentity.User.Value, MqEventLog.EventLogLevel.UserActivity);

                // Claims of type "oauth:client" are logged under the same "ClaimTypes.Name n:"
                // label as the name claims that follow.
                foreach (Claim c in Request.LogonUserIdentity.Claims.Where(c => c.Type == "oauth:client"))
                {
                    MqEventLog.LogInformation("ClaimTypes.Name n:" + c.Value, MqEventLog.EventLogLevel.UserActivity);
                }

                foreach (Claim c in Request.LogonUserIdentity.Claims.Where(c => c.Type == ClaimTypes.Name))
                {
                    MqEventLog.LogInformation("ClaimTypes.Name n:" + c.Value, MqEventLog.EventLogLevel.UserActivity);
                }
                MqEventLog.LogInformation("ClaimTypes.Name:" + Request.LogonUserIdentity.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name).Value, MqEventLog.EventLogLevel.UserActivity);
                }
                catch (Exception exIdentity) { MqEventLog.LogWarning("ServiceCore.Add: no logon identity to log: " + exIdentity.Message); }
                // Outside the inner try, so a failure here aborts the whole add and returns 0.
                MqEventLog.LogInformation("User.Identity.Name :" + User.Identity.Name, MqEventLog.EventLogLevel.UserActivity);

                //Open Session
                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);
                // A null session logs a warning, returns 0 and does not end the session.
                if (sessionCore != null)
                {
                    VNProject p = sessionCore.OpenProject(project);
                    FieldValueCollection fieldValues = new FieldValueCollection(p);
                    // Loads the request's values into a collection bound to this project, used for
                    // both the asset and the standard path.
                    fieldValues.Add(request.FieldValues);

                    if (p.TemplateID == VNProject.ProjTemplate.Assets)
                    {
                        // A null result means the posted values lack that field; each missing
                        // field has its own warning below.
                        FieldValue fvAssetType = fieldValues.Get(DtsFields.AssetType);
                        FieldValue fvUserId = fieldValues.Get(DtsFields.Allocated_To_Person);

                        if (fvAssetType != null)
                        {
                            if (fvUserId != null)
                            {
                                AssetAllocator aa = new AssetAllocator(p);
                                string message;
                                // The allocator takes both values as integers and returns the
                                // record ID; the message it gives back is not used here.
                                newRecordID = aa.AssignBasedOnAllocationRule(fvAssetType.ValueL, fvUserId.ValueL,true,out message);
                                // A zero or negative ID means no record was assigned, and the
                                // posted values are not applied anywhere.
                                if (newRecordID > 0)
                                {
                                    DtsRecord oRecord = p.Records.GetRecord(newRecordID, false);
                                    // Writes every posted value, including the asset type and
                                    // person already passed to the allocator.
                                    oRecord.Update(fieldValues);  //apply them over these ones
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning($"Add asset failed because there was no allocated to person {fieldValues.ToStringIDs()}");
                            }
                        }
                        else
                        {
                            MqEventLog.LogWarning($"Add asset failed because there was no asset type {fieldValues.ToStringIDs()}");
                        }
                    }
                    else //standard project
                    {
                        // Standard projects go straight to Records.Create with the posted values.
                        newRecordID = p.Records.Create(fieldValues);
                    }

                    // Reached only when a session existed and no exception occurred.
                    MqCenCore.WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("ServiceCore.Add failed to get session");
                }


            }
            catch (Exception ex)
            {
                // Swallowed: if the failure came after an ID was assigned, for example in the
                // update at 175, that ID is still returned.
                MqEventLog.LogError(ex);

            }


            return newRecordID;
        }

        /// <summary>
        /// Adds several assets from one request and returns the serialized result. Only asset
        /// projects are handled; for any other template the result stays as first constructed.
        /// </summary>
        [HttpPost]
        public string AddMultiple(string project, RequestEntities.AddAssetItems items)
        {
            var oResult = new OperationResult<AddAssetsResponse>();
            //Temporary since we only support Add Asset this way atm

            try
            {
                //Open Session
                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);
                if (sessionCore != null)
                {
                    VNProject p = sessionCore.OpenProject(project);
                    if (p.TemplateID == VNProject.ProjTemplate.Assets)
                    {
                        // AddAssets builds its own result, which replaces the placeholder.
                        oResult = AddAssets(p, items);
                    }
                }

                // Called even when no session was obtained.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Marks failure without adding error codes; the exception text appears only in the
                // log.
                oResult.Result = false;

            }

            return VNString.JSON_Serialize(oResult);
        }

        /// <summary>
        /// Creates one asset per line of UniqueFieldVals by merging CommonFieldVals with that
        /// line's unique values through MultiDtsRecord. A failing line does not stop later lines:
        /// it clears Result and adds its message and raw value to Data.Errors. An exception aborts
        /// the remaining lines, but assets already created stay.
        /// </summary>
        private OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, RequestEntities.AddAssetItems assetItems)
        {
            var oResult = new OperationResult<AddAssetsResponse>();

            // Data is created up front so the error list can be attached to it during the loop.
            oResult.Data = new AddAssetsResponse();
            //initialize responses
            oResult.Result = true;
            try
            {
                AddAssetConfig config = new AddAssetConfig(assetsProject.Session);
                config.Load();

                // Holds the common values and the names of the unique fields, so each line only
                // needs to supply the varying part.
                MultiDtsRecord newRec = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals, assetItems.UniqueFields);


                // Splits on both newline forms and drops empty entries; "A1\r\nA2\n\nA3" yields
                // "A1", "A2" and "A3".
                string[] uniqueValues = assetItems.UniqueFieldVals.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string value in uniqueValues)
                {
                    // Builds the full value set for one asset from the common values plus this
                    // line.
                    FieldValueCollection intFieldValues = newRec.GetFieldValues(value);

                    MqEventLog.LogInformation("Call create asset with " + intFieldValues.ToStringIDs(), MqEventLog.EventLogLevel.DetailedDebugInfo);

                    int newID;
                    string message;
                    // CreateAsset reports success by leaving the message empty; the returned ID is
                    // not checked.
                    newID = CreateAsset(intFieldValues, assetsProject, out message);
                    // Any non-empty message, including one taken from an exception, counts as a
                    // failed line.
                    if (message != "")
                    {
                        //Setup error message
                        oResult.Result = false;
                        AddAssetsResponse.AddAssetResult item = new AddAssetsResponse.AddAssetResult();
                        item.ErrorMsg = message;
                        // Keeps the raw input line so the caller can tell which entry failed.
                        item.FailedVals = value;

                        // Errors stays null when every line succeeds.
                        if (oResult.Data.Errors == null)
                        {
                            oResult.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        oResult.Data.Errors.Add(item);
                        
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
            }

            return oResult;
        }

        /// <summary>
        /// Resolves the AssetTypeFull text to a choice ID and creates the asset through
        /// AssetCreator. Returns the new ID, or 0 with errorMsg set when no type can be resolved or
        /// an exception occurs; errorMsg is empty on success.
        /// </summary>
        private int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            int newID = 0;
            // Starts empty because AddAssets treats an empty message as success.
            errorMsg = "";

            try
            {
                string assetType =fieldValues.GetValueS(DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + assetType,MqEventLog.EventLogLevel.DetailedDebugInfo);
                // Returns the choice ID for a matching choice text, or the NotFoundAsMinus_5555
                // constant when there is none.
                int iAssetType = assetsProject.Fields.ConvertToChoiceID(DtsFields.AssetTypeFull, assetType);
                MqEventLog.LogInformation("iAssetType=" + iAssetType,MqEventLog.EventLogLevel.DetailedDebugInfo);

                // Falls back to numeric text: a type given as "42" that matches no choice text is
                // used as ID 42.
                if (iAssetType == ConfigConstants.NotFoundAsMinus_5555 && assetType.IsNumeric())
                {
                    iAssetType = assetType.IfNullL();
                }

                // Zero, negative values and the not-found constant left by non-numeric text all
                // end in the "No Asset Type found." message.
                if (iAssetType > 0)
                {
                    AssetCreator creator = new AssetCreator(assetsProject);
                    UpdatableDtsRecord.UpdateResults updateResults;
                    // The update results from the creator are discarded; only the ID is returned.
                    newID = creator.Create(iAssetType, fieldValues, out updateResults);
                }
                else
                    errorMsg = "No Asset Type found.";

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // Passes the exception text back so AddAssets can report it for that line.
                errorMsg = ex.Message;
            }

            return newID;
        }

        /// <summary>
        /// For a valid request, adds the posted field values to a collection and asks
        /// MqIssueManager.GetInfo for information on the given record, passing those values as an
        /// ID string. An invalid request returns the default result with no error codes and does
        /// not end the session.
        /// </summary>
        [Route("Resources/GetConfigurationSettings")]
        [HttpPost]
        public OperationResult<string> GetConfigurationSettings(RecordFieldsRequest request)
        {
            var oResult = new OperationResult<string>();
            try
            {
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);

                    VNProject p = sessionCore.OpenProject(request.ProjectName);

                    // Fully qualified, but the same FieldValueCollection type the other actions
                    // use through the MqCenCore import.
                    MqCenCore.FieldValueCollection fieldValues = new MqCenCore.FieldValueCollection(p);

                    DtsRecord dtsRecord = p.Records.GetRecord((int)request.RecordId, false);

                    MqIssueManager issueMgr = new MqIssueManager(sessionCore);
                    // Values are added only after the record lookup, just before ToStringIDs
                    // serializes them for GetInfo.
                    fieldValues.Add(request.fieldValues);
                    oResult.Data = issueMgr.GetInfo(request.RecordId, fieldValues.ToStringIDs());
                    oResult.Result = true;
                    //Close the session

                    MqCenCore.WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return oResult;
        }


        /// <summary>
        /// Deletes the listed records from the named project and returns the serialized result.
        /// When Delete reports failure, Result becomes false and each message it collected becomes
        /// one Json error code.
        /// </summary>
        [HttpPost]
        public string DeleteBatch(RequestEntities.DtsRecordBatchRequest request)
        {
            var oResult = new OperationResult<string>();
            try
            {
                oResult.Result = true;
                // Logs project, user and record list only at the detailed debug level.
                MqEventLog.LogInformation($"ServiceCoreController.DeleteBatch, Deleting records from Project:{request.Project}\n Deleted by user:{request.UserID}\nRecords to delete:{request.RecordIDs}",MqEventLog.EventLogLevel.DetailedDebugInfo);

                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);

                VNProject p = sessionCore.OpenProject(request.Project);

                List<string> errs = new List<string>();
                // Delete returns false on failure and fills errs with the details through the ref
                // parameter.
                if (!p.Records.Delete(request.RecordIDs, ref errs))
                {
                    oResult.Result = false;
                    foreach (string detail in errs)
                    {
                        // Appends rather than replaces: starting from an empty array, two messages
                        // produce two codes. Concat is deferred, so the sequence is built when it
                        // is enumerated.
                        oResult.ErrorCodes = (oResult.ErrorCodes ?? new ErrorCode[0]).Concat(HelpersTools.GetErrorCode(ErrorId.Json, detail));
                    }
                }
                // Skipped when an exception is thrown.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return VNString.JSON_Serialize(oResult);
        }

        /// <summary>
        /// In an asset project, stamps both LastAudit and User_Confirmation with the current time
        /// on every listed record and sets Result true. For other templates nothing is updated and
        /// Result is not set true.
        /// </summary>
        [HttpPost]
        public OperationResult<string> UserConfirmation(RequestEntities.DtsRecordBatchRequest request)
        {
            var oResult = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation($"ServiceCoreController.UserConfirmation, Confirming records of Project:{request.Project} by user:{request.UserID}\nRecords to confirm:{request.RecordIDs}",MqEventLog.EventLogLevel.DetailedDebugInfo);

                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);
                VNProject p = sessionCore.OpenProject(request.Project);
                //only reousrces probably want to do a more generic check as other types will be added in the future

                if (p.TemplateID == VNProject.ProjTemplate.Assets)
                {
                    FieldValueCollection fieldValues = new FieldValueCollection(p);
                    fieldValues.Add(DtsFields.LastAudit, DateTime.Now);
                    fieldValues.Add(DtsFields.User_Confirmation, DateTime.Now);
                    // A single update call applies the identical timestamps to all records in
                    // RecordIDs.
                    p.Records.Update(request.RecordIDs, fieldValues);


                    oResult.Result = true;
                }
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return oResult;
        }

        /// <summary>
        /// Anonymous GET reached through a token link. It finds the asset row whose UIDAcceptAsset
        /// equals the token, sets its User_Confirmation to now and clears the token in the same
        /// update, then redirects. Only exactly one updated row sends the caller to "/Good"; every
        /// other outcome keeps the error redirect set below. The Message text is set but not sent,
        /// since only the redirect is returned.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult AcceptAsset(string RequestComplete)
        {
            //Display generaric error message that the take over request is no longer valid.
            //  On successfull insertion, display a message to the user indicting the owner will be notified of the request
            //      [fyi] the sucessful insertion will provide auto notification

            //Returns a redirect URL after checking US
            RequestResponseEntities.StandardResponse res = new RequestResponseEntities.StandardResponse()
            {
                Result = false,
                Redirect = "/connect/Error.html",
                Message = "Sorry Something went wrong."
            };


            try
            {
                //need to login as Service account
                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);

                if (sessionCore != null)
                {
                    // The project comes from the Assets template, not from any request parameter.
                    VNProject p = sessionCore.Projects.Get(VNProject.ProjTemplate.Assets);

                    SQLStatementBuilder sb = new SQLStatementBuilder();
                    // Queries tblDts directly for nID rather than going through the record
                    // objects.
                    sb.Select("nID", "tblDts");
                    sb.AddEqualCondition(Asset.DtsFields.UIDAcceptAsset, RequestComplete);

                    DataSet ds = p.VNDataStores.Get(VNDataStore.DataStoreType.DB).ExecuteQuery(sb);
                    int result = 0;
                    // A null dataset or no matching row leaves result at 0, which keeps the error
                    // redirect.
                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                    {
                        // Only the first matching row is used if several rows carry the same
                        // token.
                        DataRow row = ds.Tables[0].Rows[0];
                        // Reads the ID by the ID field's name; a non-positive value skips the
                        // update.
                        int ID = row.GetL(DtsFields.ID.Name);

                        if (ID > 0)
                        {
                            sb = new SQLStatementBuilder();
                            sb.Start_Update("tblDts");
                            sb.AddUpdateSet(Asset.DtsFields.User_Confirmation.Name, DateTime.Now);
                            // Clearing the token means a second visit with the same link finds no
                            // row and lands on the error page.
                            sb.AddUpdateSetToNull(Asset.DtsFields.UIDAcceptAsset.Name);
                            sb.AddEqualCondition(DtsFields.ID, ID);

                            // ExecuteNonQuery returns the affected row count that the check below
                            // compares with 1.
                            result = p.DataStore(VNDataStore.DataStoreType.DB).ExecuteNonQuery(sb);
                        }

                    }

                    // Requires exactly one changed row; 0 or more than 1 keeps the error redirect.
                    if (result == 1)
                    {
                        res.Result = true;
                        res.Message = "All Good";
                        res.Redirect = "/Good";
                    }

                }
                else
                {
                    res.Message = "Failed to open session";

                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }


            }
            catch (Exception e)
            {
                // Logged only at the detailed debug level; res is untouched, so the error redirect
                // follows.
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.DetailedDebugInfo);
                // Error occured - html will be error prompted
            }

            return Redirect(res.Redirect);
        }



        /// <summary>
        /// Returns a project's list data as a JSON string for a stored query, with optional layout,
        /// sort, column template and row cap. A missing project or unknown query returns an empty
        /// string; an exception returns its message text as the content.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult GetList(string project, RequestEntities.GetListRequest request)
        {
            string result = "";

            try
            {
                //Calling this will return whatever List Data you want for the includemq
                MqEventLog.LogInformation($"Getting list for Project:{project}\nRequest:{request.ToString()}",MqEventLog.EventLogLevel.DetailedDebugInfo);

                MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);

                VNProject p = objCenSession.OpenProject(project);
                // A null project skips straight to ending the session and returns "".
                if (p != null)
                {
                    // The query must exist in the project; otherwise nothing is built.
                    if (p.Queries.Exists(request.QueryID))
                    {
                        DataListInfo ld = new DataListInfo(p, request.QueryID, request.LayoutID, request.SortID);
                        if (request.FieldTemplate != 0)
                        {
                            // A zero FieldTemplate keeps DataListInfo's own column template; any
                            // other number is cast to FieldAliasTemplateEnum.
                            ld.FieldColumnsTemplate = (MqCenCore.MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                        }

                        // MaxRecords 50 gives TopN 50; 0 or a negative value gives
                        // MAX_RECORDS_LIST.
                        if (request.MaxRecords > 0)
                        {
                            ld.TopN = request.MaxRecords;
                        }
                        else
                        {
                            ld.TopN = ServiceCoreController.MAX_RECORDS_LIST;
                        }

                        // GetJSON runs the query with the list settings above and returns the
                        // serialized rows.
                        result = p.Records.GetJSON(ld);
                    }
                }
                //Close the session

                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // The error text is returned in place of the JSON, so callers cannot tell it apart
                // by content type.
                result = e.Message;
            }
            return Content(result);
        }

        /// <summary>
        /// Wraps a raw match key into a request with no SearchInFields, so FindFirst searches the
        /// template's default key fields.
        /// </summary>
        [HttpGet]
        public ActionResult FindFirstUserInput(string project,string matchKey)
        {
            RequestEntities.FindDtsRecordRequest request = new RequestEntities.FindDtsRecordRequest();
            request.MatchKey = matchKey;
            return FindFirst(project, request);
        }

        //Get JSON information of UserAccount record to front end

        [HttpGet]
        public ActionResult Get(string project,string id)
        {
            // Limits the search to the record ID field, so the key must be a record ID.
            RequestEntities.FindDtsRecordRequest request = new RequestEntities.FindDtsRecordRequest();
            request.MatchKey = id;
            request.SearchInFields = new int[] { DtsFields.ID.ID };
                        
            return FindFirst(project, request);
        }
       
        /// <summary>
        /// Uses the posted request but always overwrites SearchInFields with the ID field, so
        /// caller-supplied search fields are ignored. A null request returns a null result without
        /// calling FindFirst.
        /// </summary>
        [HttpPost]
        public ActionResult GetFromRequest(string project, RequestEntities.FindDtsRecordRequest request)
        {
            ActionResult result = null;

            if (request != null)
            {
                request.SearchInFields = new int[] { DtsFields.ID.ID };
                result= FindFirst(project, request);
            }

            return result;
            
        }

        /// <summary>
        /// Finds the first record matching request.MatchKey in a Users or Assets project and
        /// returns chosen fields as JSON keyed by field ID. A project given as a positive number is
        /// looked up by ID, otherwise by name. No match, another template or an exception all
        /// return the "Invalid request" content.
        /// </summary>
        [HttpPost]
        public ActionResult FindFirst(string project, RequestEntities.FindDtsRecordRequest request)
        {
            ActionResult result = Content("Invalid request");


            try
            {
                MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);

                // A project string that converts to a positive number, such as "12", is treated as
                // an ID; anything else falls to the name lookup.
                int projectID = project.IfNullL();
                VNProject p;
                if (projectID > 0)
                {
                    p = objCenSession.Projects.Get(projectID);
                }
                else
                {
                    //assumed to be a name
                    p = objCenSession.Projects.Get(project);
                }
                //Get Values for Sign Out Properties and return as JSON


                FieldValueCollection fieldValues = null;
                // Only the Users and Assets templates have a lookup; other templates leave
                // fieldValues null.
                switch (p.TemplateID)
                {
                    case VNProject.ProjTemplate.Users:
                        fieldValues = GetDtsRecordInfo_Users(p, request);
                        break;
                    case VNProject.ProjTemplate.Assets:
                        fieldValues = GetDtsRecordInfo_Resources(p, request);
                        break;
                    default:
                        break;
                }

                if (fieldValues != null)
                {
                    MqEventLog.LogInformation($"Record: {fieldValues.ToStringIDs()}",MqEventLog.EventLogLevel.DetailedDebugInfo);


                    // Serializes using field IDs as the JSON property names.
                    var oRecord = fieldValues.ToJSON(VNDBUtils.DtsFieldDef.JSONPropertyMapping.ID);

                    //JSON
                    result = Json(oRecord, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    MqEventLog.LogInformation($"No match found for: {request.MatchKey}",MqEventLog.EventLogLevel.DetailedDebugInfo);
                }

                // Not reached when an exception is thrown.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return result;
        }

        /// <summary>
        /// Returns the field IDs of the request's list layout when that layout exists, otherwise
        /// the defaults the caller passed in.
        /// </summary>
        private int[] GetLayoutFields(VNProject proj, RequestEntities.FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            ListLayout lay = proj.ListLayouts.Get(request.LayoutID);
            if (lay != null)
            {
                defaultFieldIDs = lay.GetFieldIDs();
            }
            return defaultFieldIDs;
        }
        //Found user info based on name
        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, RequestEntities.FindDtsRecordRequest request)
        {
            FieldValueCollection fieldValues = null;

            // Decides which key fields are tried when the request names none.
            string userNamePolicy = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CensusUserNamePolicy);
            int[] keyFieldIDs;
            // Caller-supplied search fields take precedence over both policy-based default lists.
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                //ok
                keyFieldIDs = request.SearchInFields;
            }
            else if (userNamePolicy.Contains("edu"))
            {
                //   try SIS ID if K12
                keyFieldIDs = new int[] { UserAccount.DtsFields.Lunch_ID.ID, UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.Email_1.ID, UserAccount.DtsFields.Full_Name.ID, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.ID.ID };

            }
            else //try to find the record based on Employee ID
            {
                keyFieldIDs = new int[] { UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.Email_1.ID, UserAccount.DtsFields.Full_Name.ID, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.ID.ID };
            }


            // Looks for a record whose value in any of the listed fields equals the match key;
            // null when none matches.
            DtsRecord record = proj.Records.GetRecordWithAnyKey(request.MatchKey, keyFieldIDs);
            if (record != null)
            {
                //No Relevent Trigger running for User accounts
                bool origVal = record.GetChoiceFieldValueAsID;
                // The flag is switched off only for the read below and restored afterwards, so the
                // record object is left with its original setting.
                record.GetChoiceFieldValueAsID = false;

                int[] fldIDs = { UserAccount.DtsFields.ID.ID, UserAccount.DtsFields.Full_Name.ID, UserAccount.DtsFields.UserName.ID, UserAccount.DtsFields.Email_1.ID, UserAccount.DtsFields.EmployeeID.ID, UserAccount.DtsFields.First_Name.ID, UserAccount.DtsFields.Last_Name.ID, UserAccount.DtsFields.Grade_Level.ID, UserAccount.DtsFields.Homeroom_Teacher.ID, UserAccount.DtsFields.Location.ID, UserAccount.DtsFields.Category.ID, UserAccount.DtsFields.DisplayPic.ID, UserAccount.DtsFields.NumberOfRepairs.ID };
                // A layout named in the request replaces this fixed field list.
                int[] fldIDsLayout = GetLayoutFields(proj, request, fldIDs);
                fieldValues = record.GetFieldValues(fldIDsLayout);

                record.GetChoiceFieldValueAsID = origVal;

            }

            return fieldValues;
        }

        /// <summary>
        /// Finds an asset by the match key in the requested fields or, by default, ID, SerialNumber
        /// and AssetTag, and returns a fixed set of asset fields. Unlike the user lookup, no layout
        /// is consulted.
        /// </summary>
        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, RequestEntities.FindDtsRecordRequest request)
        {
            //Issue
            //might be better to write our own finders, as this is returning LOTS of objects
            FieldValueCollection fieldValues = null;

            int[] assetFields;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                //ok
                assetFields = request.SearchInFields;
            }
            else
            {
                assetFields = new int[] { DtsFields.ID.ID, DtsFields.SerialNumber.ID, DtsFields.AssetTag.ID };
            }

            DtsRecord record = proj.Records.GetRecordWithAnyKey(request.MatchKey, assetFields);
            if (record != null)
            {
                bool origVal = record.GetChoiceFieldValueAsID;
                // Switched off for the read and restored right after, as in the user lookup.
                record.GetChoiceFieldValueAsID = false;

                //really we cannot know which fields they need to see without modifying the js
                //need some config settings that conveys the fields to the json
                //- perhaps something generic like a global field list where layouts are currently to avoid causing conflicts
                int[] fldIDs = { DtsFields.ID.ID, DtsFields.Name.ID, DtsFields.SerialNumber.ID, DtsFields.AssetType.ID, DtsFields.AssetTag.ID, DtsFields.Location.ID, DtsFields.Model.ID, DtsFields.Manufacturer.ID };


                fieldValues = record.GetFieldValues(fldIDs);

                record.GetChoiceFieldValueAsID = origVal;
            }

            return fieldValues;
        }

        /// <summary>
        /// Checks assets in or out by serial number or asset tag. Each value yields at most one
        /// message: ERR_EXISTS when no asset matches, ERR_ABLE when the status change is not
        /// allowed, and, when DoApply is 1, CIO_CHECKED or ERR with the update message. Result
        /// stays true for per-item failures; only an exception clears it.
        /// </summary>
        [HttpPost]
        public string CIOMultiple(RequestEntities.DTSAssetsRequest request)
        {
            var oResult = new OperationResult<string>();
            try
            {
                oResult.Result = true;
                MqEventLog.LogInformation($"ServiceCoreController.CIOMultiple, {request.CheckOption} from Project: {request.Project} \n Checked by user: {request.UserID} \n Assets to {request.CheckOption}: {String.Join(",", request.Values)}",MqEventLog.EventLogLevel.DetailedDebugInfo);

                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);

                VNProject p = sessionCore.OpenProject(request.Project);


                List<string> strErrorMessages = new List<string>();
                List<ErrorCode> errList = new List<ErrorCode>();

                int[] searchFields = new int[] {DtsFields.SerialNumber.ID, DtsFields.AssetTag.ID};
                // A DoApply other than 1 only validates: allowed items add no message and nothing
                // is saved.
                bool allocateAsset = request.DoApply == 1;
                bool allowAssign = request.AllowAssign == 1;

                foreach (string value in request.Values)
                {
                    DtsRecord oAsset = p.Records.GetRecordWithAnyKey(value, searchFields);
                    if (oAsset != null)
                    {
                        // The stored status is cast to the lifecycle enum so it can be checked
                        // against the requested option.
                        Asset.StatusLifeCycle oldStatus = (Asset.StatusLifeCycle)oAsset.GetFieldValue(DtsFields.Status);
                        // IsValidNewStatus decides whether the requested option may follow the
                        // current status.
                        if (Asset.IsValidNewStatus(request.CheckOption,oldStatus))
                        {
                            if (allocateAsset)
                            {
                                //update asset
                                FieldValueCollection vData = p.FieldValuesToSave();
                                if (allowAssign)
                                {
                                    // Added only when AllowAssign is 1.
                                    vData.Add(DtsFields.ActionOnAssignmentLimit, 1);
                                }
                                // 1 only when the requested option is In_Repair, otherwise 0.
                                vData.Add(DtsFields.Send_For_Repair, (request.CheckOption == (int)Asset.StatusLifeCycle.In_Repair ? 1 : 0));
                                // Checking in or sending for repair clears the allocated person to
                                // 0; any other option allocates the asset to request.AllocatedTo.
                                vData.Add(DtsFields.Allocated_To_Person, (request.CheckOption == (int)Asset.StatusLifeCycle.CheckedIn || request.CheckOption == (int)Asset.StatusLifeCycle.In_Repair ? 0 : request.AllocatedTo));
                                UpdatableDtsRecord.UpdateResults updateResults;
                                oAsset.Update(vData, false,true, out updateResults);
                                // An empty update message counts as success and is reported with
                                // the CIO_CHECKED prefix.
                                if (string.IsNullOrEmpty(updateResults.Message))
                                {
                                    strErrorMessages.Add(string.Format("CIO_CHECKED:{0}", value));
                                }
                                else
                                {
                                    strErrorMessages.Add(string.Format("ERR:{0}", updateResults.Message));
                                }
                            }
                        }
                        else
                        {
                            strErrorMessages.Add(string.Format("ERR_ABLE:{0}", value));
                        }
                    }
                    else
                    {
                        strErrorMessages.Add(string.Format("ERR_EXISTS:{0}", value));
                    }
                }
                foreach (string strError in strErrorMessages)
                {
                    errList.Add(new ErrorCode() { ErrorId = ErrorId.Json, ErrorMessage = strError });
                }

                // Only the first 20 messages are returned; 30 values give 20 error codes.
                oResult.ErrorCodes = errList.Take(20); //Add errors, front end doesn't have to display them if there are non.
                
                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return VNString.JSON_Serialize(oResult);
        }


        [HttpPost]
        public string AddListToContainer(RequestEntities.DtsRecordAdd request)
        {
            var oResult = new OperationResult<string>();
            try
            {
                oResult.Result = true;
                MqCensusSessionCore sessionCore = MqCenCore.WebSessionProxy.Get(Request);

                VNProject p = sessionCore.OpenProject(VNProject.ProjTemplate.Assets);


                List<string> strErrorMessages = new List<string>();
                List<ErrorCode> errList = new List<ErrorCode>();


                int contID = 0;
                // The label has one-second resolution, so two calls in the same second get the
                // same serial number and tag.
                string serialNumber = $"Container {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
                AssetCreator creator = new AssetCreator(p);
                FieldValueCollection vData = p.FieldValuesToSave();
                // Track_As marks the new record as a container.
                vData.Add(DtsFields.Track_As, (int)Container.Track_As_Options.Container);
                vData.Add(DtsFields.SerialNumber, serialNumber);
                vData.Add(DtsFields.AssetTag, serialNumber);
                UpdatableDtsRecord.UpdateResults updateResults;
                // The creator returns the new record ID; a value of 0 or less means no container
                // was created.
                contID = creator.Create(7207, vData, out updateResults);
       
                if (contID > 0)
                {
                    // Reloads the created record so the Container wrapper can work on it.
                    DtsRecord oCont = p.Records.GetRecord(contID, false);
                    if (oCont != null)
                    {
                        
                        //insert member items into container field
                        Container c = new Container(oCont);

                        FieldValueCollection fields = p.FieldValuesToSave();
                        fields.Add(request.FieldValues);
                        // Converts the text list from the posted values into records held by the
                        // container.
                        c.ConvertTextListToContainedRecords(fields.GetValueS(GlobalDtsRecord.DtsFields.List_Text));
                        oCont.UpdateField(DtsFields.ToDoActions.ID, fields.GetValueS(DtsFields.ToDoActions));
                    }
                    else
                    {
                        // Reached when the new container ID cannot be loaded back as a record.
                        strErrorMessages.Add($"The list must contain items.");//this message is displayed to the user
                    }


                }
                else
                {
                    strErrorMessages.Add($"The container could not be created.");//this message is displayed to the user
                }





                foreach (string strError in strErrorMessages)
                {
                    errList.Add(new ErrorCode() { ErrorId = ErrorId.Json, ErrorMessage = strError });
                }

                // Caps the returned messages at 20.
                oResult.ErrorCodes = errList.Take(20); //Add errors, front end doesn't have to display them if there are non.

                MqCenCore.WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return VNString.JSON_Serialize(oResult);
        }


        /// <summary>
        /// Records a device's reported user and position on the matching asset. It uses its own
        /// trusted service session instead of the per-request proxy and closes that session itself.
        /// The stored coordinates change only when the new position is more than 5 km from the old
        /// one.
        /// </summary>
        [HttpPost]
        public string DeviceMonitor(RequestEntities.DeviceMonitorRequest request)
        {
            var oResult = new OperationResult<string>();

            try
            {
                oResult.Result = true;

                // Logs the details at the Error level, so they appear in the log whatever detail
                // level is set.
                MqEventLog.LogInformation($"Device monitor details| Device:{request.Device}, User:{request.User}, Longitude: {request.LocationLongitude}, Latitude: {request.LocationLatitude}", MqEventLog.EventLogLevel.Error);

                //Open Session as service acct
                VNLogonInfoFile objCenLogon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // Built locally and owned by this action, unlike the proxy sessions used
                // elsewhere.
                MqCensusSessionCore objCenSession = new MqCensusSessionCore();
                // If opening fails nothing is done and no error code is set, so Result stays true.
                if (objCenSession.OpenTrustedSession(objCenLogon.User, objCenLogon.CenSessionFile, "<trusted-session-key>"))
                {
                    //open project
                    VNProject p = objCenSession.OpenProject(VNProject.ProjTemplate.Assets);
                    //find record
                    int[] searchFields = new int[] { DtsFields.SerialNumber.ID, DtsFields.AssetTag.ID };
                    // The device value is matched against serial number and asset tag.
                    DtsRecord oAsset = p.Records.GetRecordWithAnyKey(request.Device, searchFields);

                    if (oAsset != null)
                    {
                        // Current stored coordinates, read only to measure how far the device has
                        // moved.
                        decimal oldLat = oAsset.GetFieldValueC(DtsFields.Location_Latitude);
                        decimal oldLong = oAsset.GetFieldValueC(DtsFields.Location_Longitude);

                        //Update DTS record
                        // maybe should be done in the trigger?
                        FieldValueCollection vData = p.FieldValuesToSave();

                        // An empty or null user leaves Primary_User unchanged.
                        if (!string.IsNullOrEmpty(request.User))
                        {
                            vData.Add(DtsFields.Primary_User, request.User);
                        }

                        //Update co-ordinates if the above distance check is greater than 5 km.
                        var distanceKm = GeoUtilities.CalculateDistanceKm(request.LocationLatitude, request.LocationLongitude, oldLat, oldLong);
                        // A reported position 3 km from the stored one keeps the old coordinates;
                        // 6 km replaces both. Exactly 5 km does not count.
                        if (distanceKm > 5)
                        {
                            vData.Add(DtsFields.Location_Latitude, request.LocationLatitude);
                            vData.Add(DtsFields.Location_Longitude, request.LocationLongitude);
                        }

                        // Runs even when no values were added above.
                        oAsset.Update(vData);

                    }
                    else
                    {
                        // Sets an error code while Result stays true.
                        oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, $"Device with ID: {request.Device} does not exist.");
                    }

                    //close Session
                }
                // Runs whether or not the session opened, but not when an exception is thrown.
                objCenSession.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                oResult.Result = false;
                oResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Json, ex.Message);
            }
            return VNString.JSON_Serialize(oResult);
        }


        /// <summary>
        /// Searches a project, chosen by casting ProjID to a template, for records matching Srch in
        /// the given fields and returns the match count. Exactly one match also returns its ID and
        /// XML from GetDataXML. Exceptions are logged and the result keeps whatever was set before
        /// the failure.
        /// </summary>
        [HttpPost]
        public string GetData(RequestEntities.GetDataRequest request)
        {
            RequestResponseEntities.ResponseEntities.RecData oResult = new RequestResponseEntities.ResponseEntities.RecData();
            // Starts at 0, so a failed or skipped search reports no records.
            oResult.numRecsFound = 0;
            try
            {
                MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);
                VNProject proj = objCenSession.OpenProject((VNProject.ProjTemplate)request.ProjID);

                int[] matches = new int[0];
                MqEventLog.LogInformation($"GetData {request.Srch} in fields {String.Join(",",request.SrchFlds)}",MqEventLog.EventLogLevel.DetailedDebugInfo);
                // Needs a non-empty search string and at least one field; otherwise matches stays
                // empty and the count is 0.
                if (!string.IsNullOrEmpty(request.Srch) && request.SrchFlds.Length > 0)
                {
                    matches = proj.Records.GetIDs(request.ViewID, request.SrchFlds, request.Srch);
                }

                // Guards against GetIDs returning null.
                if (matches != null)
                {
                    MqEventLog.LogInformation("Found " + matches.Length + " matches");
                    // Three matches give numRecsFound 3 with no id or xml; only a single match
                    // fills them.
                    if (matches.Length == 1)
                    {
                        int oneID = matches[0];
                        oResult.id = oneID;

                        // The view ID selects both the SQL and the template used for the XML.
                        oResult.xml = GetDataXML(oneID, request.ViewID, proj, objCenSession.DataStore(VNDataStore.DataStoreType.NameValueCache));
                    }
                    oResult.numRecsFound = matches.Length;
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(oResult);
        }


        /// <summary>
        /// Anonymous GET that runs the given rule's actions on one record of the named project. It
        /// returns serialized true whether or not the session, record or rule run succeeded;
        /// failures are only logged.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public string ExecuteRuleActions(int id, string project, int ruleID)
        {


            try
            {
                MqCensusSessionCore objCenSession = MqCenCore.WebSessionProxy.Get(Request);

                if (objCenSession != null)
                {
                    var p = objCenSession.OpenProject(project);
                    // A null record skips the rule run without any error.
                    var rec = p.Records.GetRecord(id, true);

                    if(rec != null)
                    {
                        rec.ExecuteRuleActions(ruleID);
                        
                    }
                }

                // Runs even when no session was obtained.
                MqCenCore.WebSessionProxy.OnEndRequest(Request);



            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return VNString.JSON_Serialize(true);
        }




        /// <summary>
        /// Fills the view's FieldSQLResult template with the first row returned by the view's field
        /// SQL for this record. Each column's value is escaped and then substituted for every
        /// "[alias]" placeholder of that column name. Returns an empty string when there is no SQL,
        /// no template or an error.
        /// </summary>
        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            string result = "";
            try
            {
                WebView webView = new WebView(proj, viewID);
                string sql = GetDataSQL(dsWeb, webView, ID);
                // No SQL for the view means no query and an empty result.
                if (sql != "")
                {
                    string webTemplate = webView.Attributes.GetValue(WebViewAttributeCollection.Attribute.FieldSQLResult);
                    if (webTemplate != "")
                    {
                        // Runs the SQL built from the cached or attribute text, with the record ID
                        // substituted.
                        DataSet ds = proj.ExecuteQuery(sql);


                        if (ds.Tables[0] != null && ds.Tables[0].Rows[0] != null)
                        {
                            // Placeholders with no matching column stay in the output unchanged.
                            result = webTemplate;
                            foreach (DataColumn col in ds.Tables[0].Columns)
                            {
                                string alias = col.ColumnName;
                                // IfNull turns the column value into a string for escaping.
                                string val = ds.Tables[0].Rows[0][alias].IfNull();
                                if (alias != "")
                                {
                                    // Backslashes are doubled before newlines are rewritten, so
                                    // the backslash added for a newline is not doubled again:
                                    // "C:\x" plus a line break becomes "C:\\x\n" written as text.
                                    val = val.Replace("\\", "\\\\");
                                    val = val.Replace("\n", "\\n");

                                    // SecurityElement.Escape then converts <, >, &, quotes and
                                    // apostrophes to XML entities; every "[alias]" occurrence is
                                    // replaced.
                                    result = result.Replace("[" + alias + "]", System.Security.SecurityElement.Escape(val));
                                }
                            }
                        }
                    }
                }



            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return result;
        }

        /// <summary>
        /// Returns the view's field SQL with "%1" replaced by the record ID, or an empty string
        /// when the view has none. The SQL text is cached per view ID in GlobalState.WebFieldSQLs,
        /// shared by all requests, so after the first lookup the view's attribute is not read
        /// again.
        /// </summary>
        private string GetDataSQL(VNDataStore dsWeb, WebView view, int ID)
        {
            string result = "";
            try
            {

                string webFieldSQL = "";
                // The cache is searched twice, once to test and once to fetch.
                if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                {
                    webFieldSQL = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                }

                if (webFieldSQL == "")
                {
                    webFieldSQL = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.FieldSQL);

                    // Only non-empty SQL is cached, so views with no SQL reread their attribute on
                    // every call.
                    if (webFieldSQL != "")
                    {
                        WebFieldSQL nSQL = new WebFieldSQL();
                        nSQL.ViewID = view.ID;
                        nSQL.SQL = webFieldSQL;
                        GlobalState.WebFieldSQLs.Add(nSQL);
                    }

                }

                if (webFieldSQL != "")
                {
                    // Replaces every "%1": "select * from t where nID=%1" with ID 42 becomes
                    // "select * from t where nID=42".
                    result = webFieldSQL.Replace("%1", ID.ToString());
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return result;
        }
    }
}
