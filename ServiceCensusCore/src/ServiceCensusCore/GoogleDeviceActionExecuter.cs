using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VNDBUtils;
using MqCenCore;
using MqUtilsNET;
using GSuiteAPI;
using System.Data;

namespace ServiceCensusCore
{
    public partial class GoogleDeviceActionExecuter
    {
        /// <summary>
        /// The names are sent to Google as text through ToString(), so each name must be the exact
        /// Google value. The first four go in as deprovision reasons; disable and reenable go in as
        /// actions.
        /// </summary>
        enum GoogleDeviceAction
        {
            different_model_replacement = 0,
            retiring_device = 1,
            same_model_replacement = 2,
            upgrade_transfer = 3,
            disable = 4,
            reenable = 5
        }
        /// <summary>
        /// The names are sent verbatim as the command type of an issue-command request.
        /// </summary>
        enum CommandType
        {
            COMMAND_TYPE_UNSPECIFIED=0,
            REBOOT = 1,
            TAKE_A_SCREENSHOT = 2,
            SET_VOLUME = 3,
            WIPE_USERS = 4,
            REMOTE_POWERWASH = 5
        }
        /// <summary>
        /// Action name used for every deprovision; the reason travels in a separate field.
        /// </summary>
        private const string DEPROVISION = "deprovision";
        private GSuiteClient _gClient;
        public GoogleDeviceActionExecuter(GSuiteClient gClient, MqCensusSessionCore session)
        {
            this._gClient = gClient;
            this._session = session;
        }
        /// <summary>
        /// Returns the result of the last asset processed only, so a failure followed by a success
        /// reports true. Returns false when nothing is pending, the session can't be opened, or an
        /// exception stops the loop. Example: three assets where only the third fails give false.
        /// </summary>
        public async Task<bool> ExecutePendingActions(System.Uri urlPageToAuthorize, ImportRule importRule, VNProject assetsProj)
        {
            bool executed = false;
            try {
                bool sessionOpened = false;

                List<AssetBase> list = GetAssetsWithPendingAction(assetsProj, importRule.ID);
                if (list!=null && list.Count > 0)
                {
                    if (!sessionOpened) {
                        // If the open takes longer, Wait returns false and this cycle gives up
                        // while the task keeps running unobserved.
                        Task<bool> taskSessionOpened = _gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, _gClient, urlPageToAuthorize);
                        //wait 10 secs, for Google to respond otherwise skip until next cycle
                        if (taskSessionOpened.Wait(10000) && taskSessionOpened.Result)
                        {
                            sessionOpened = taskSessionOpened.Result;
                        }
                    }

                    if (sessionOpened)
                    {

                        int count = 0;
                        foreach (AssetBase asset in list)
                        {
                            // A fresh collection per asset keeps one asset's updates from being
                            // written into the next record.
                            FieldValueCollection fieldsToUpdateAfterExecute = assetsProj.FieldValuesToSave();
                            executed = Execute(asset.ExternalID, importRule, asset.ToDoActions, fieldsToUpdateAfterExecute);
                            count++;
                            // Logs progress for the first asset and every hundredth; with the
                            // 100-row cap that means counts 1 and 100.
                            if (count == 1 || (count % 100) == 0)
                            {
                                MqEventLog.LogInformation("Already executed pending actions on "+count+" assets out of a total of "+list.Count);
                            }

                            DtsRecord assetDtsRec = assetsProj.Records.GetRecord(asset.ID, false);
                            assetDtsRec.Update(fieldsToUpdateAfterExecute,false);
                            // Runs after the record update for every asset, whatever the action's
                            // outcome.
                            _gClient.SyncDevice(asset, importRule);

                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("Could not open a session with Google");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return executed;

        }

        public List<AssetBase> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID)
        {
            List<AssetBase> assetsList = null;
            SQLStatementBuilder stmBuilder = new SQLStatementBuilder();
            stmBuilder.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
            stmBuilder.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            
            // The row limit and the three column names are passed together, so the table holds
            // only those columns.
            DataTable table = assetsProj.Records.Get(stmBuilder, 100, Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name, Asset.DtsFields.ToDoActions.Name);
            if (table != null && table.Rows.Count > 0)
            {
                assetsList = new List<AssetBase>();
                foreach (DataRow row in table.Rows)
                {
                    VNDataRow vnrow = new VNDataRow(row);
                    AssetBase asset = new AssetBase(assetsProj);
                    asset.ID = vnrow.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = vnrow.Get(Asset.DtsFields.ExternalID.Name);
                    asset.ToDoActions = vnrow.Get(Asset.DtsFields.ToDoActions.Name);
                    assetsList.Add(asset);
                }
                MqEventLog.LogInformation("Number of devices to process now with pending action (max of per cycle"+ 100 + "): " + assetsList.Count);
            }
            return assetsList;
        }

        /// <summary>
        /// Sends a plain action for one device, using the enum name such as disable or reenable. An
        /// empty response string counts as success; any other text is treated as the error and
        /// returned in message. Exceptions, including a null service when no session is open, are
        /// caught and their text returned in message.
        /// </summary>
        private bool ExecuteSimpleAction(string deviceID, GoogleDeviceAction action, ImportRule importRule, out string message)
        {
            bool result = false;
            message = "";
            MqEventLog.LogInformation("Executing the action " + action + " on device:" + deviceID, MqEventLog.EventLogLevel.Information);
            try
            {
                Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction deviceAction = new Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction();
                deviceAction.Action = action.ToString();
                var actionRequest = _gClient.SessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(deviceAction, importRule.TenantID, deviceID);
                string response = actionRequest.Execute();
                if (string.IsNullOrEmpty(response))
                {
                    MqEventLog.LogInformation("Successfully executed the action "+ action+ " on device:"+ deviceID + " in Google.");
                    result = true;
                }
                else
                {
                    MqEventLog.LogError("Error executing the action " + action + " on device:" + deviceID + ":\n" + response);
                    message = response;
                }
            }
            catch (Exception ex)
            {
                string msg = "Device: " + deviceID + " failed to execute an action in Google. Action was:" + action;
                MqEventLog.LogError(ex, msg);
                message = msg + "\n" + ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Deprovisions one device, with the enum name as the reason. An empty device ID returns
        /// false with an empty message and makes no call. Otherwise success and error handling
        /// match ExecuteSimpleAction.
        /// </summary>
        private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, ImportRule importRule, out string message)
        {
            bool result = false;
            message = "";
            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID + " reason:" + action, MqEventLog.EventLogLevel.Information);
                try
                {
                    Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction deviceAction = new Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDeviceAction();
                    deviceAction.Action = DEPROVISION;
                    // Example: Asset.Action.ReplacementSameType arrives here as
                    // same_model_replacement.
                    deviceAction.DeprovisionReason = action.ToString();
                    var actionRequest = _gClient.SessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(deviceAction, importRule.TenantID, deviceID);
                    string response = actionRequest.Execute();
                    if (string.IsNullOrEmpty(response))
                    {
                        MqEventLog.LogInformation("Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
                        result = true;
                    }
                    else
                    {
                        MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + response);
                        message = response;
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Device: " + deviceID + " was NOT deprovisioned in Google. Action was:" + action;
                    MqEventLog.LogError(ex, msg);
                    message = msg + "\n" + ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// actionNameOrID may hold either the numeric value or the name of an Asset.Action.
        /// MqCenUtils.IfNullL turns it into a number, and 0 is taken to mean the text is not a
        /// number. The text is then parsed as a name, ignoring case. Example: "reboot" gives 0 and
        /// parses to Asset.Action.Reboot, while a numeric string is cast directly. Exceptions are
        /// logged and give false, with nothing added to the field collection.
        /// </summary>
        public bool Execute(string deviceID, ImportRule importRule, string actionNameOrID, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            
            Asset.Action action;
            bool result = false;
            try
            {
                int actionID = MqCenUtils.IfNullL(actionNameOrID);
                if (actionID == 0)
                {
                    // An unknown name leaves the action 0, which no case runs: the action fails and
                    // is cleared like any other.
                    Enum.TryParse(actionNameOrID, true, out action);
                }
                else
                {
                    // The cast does not check that the value is defined, so an unknown number
                    // reaches the default case.
                    action = (Asset.Action)actionID;
                }

                result = Execute(deviceID, importRule, action, fieldsToUpdateAfterExecute);
            }
            catch (Exception ex)
            {
                MqEventLog.LogInformation("Cannot execute action " + actionNameOrID + " on or device:" + deviceID);
                MqEventLog.LogError(ex);
            }
            return result;
        }

        public bool Execute(string deviceID, ImportRule importRule, Asset.Action action, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool result = false;
            string message = "";
            switch (action)
            {
                case Asset.Action.ReplacementSameType:
                    result = DeprovisionDevice(deviceID, GoogleDeviceAction.same_model_replacement, importRule, out message);
                    break;
                case Asset.Action.ReplacementDifferentType:
                    result = DeprovisionDevice(deviceID, GoogleDeviceAction.different_model_replacement, importRule, out message);
                    break;
                case Asset.Action.RetiringDevice:
                    result = DeprovisionDevice(deviceID, GoogleDeviceAction.retiring_device, importRule, out message);
                    break;
                case Asset.Action.UpgradeTransfer:
                    result = DeprovisionDevice(deviceID, GoogleDeviceAction.upgrade_transfer, importRule, out message);
                    break;

                case Asset.Action.Disable:
                    result = ExecuteSimpleAction(deviceID, GoogleDeviceAction.disable, importRule, out message);
                    break;
                case Asset.Action.Enable:
                    result = ExecuteSimpleAction(deviceID, GoogleDeviceAction.reenable, importRule, out message);
                    break;
                case Asset.Action.Powerwash:
                    result = IssueCommand(deviceID, CommandType.REMOTE_POWERWASH, importRule, out message);
                    break;
                case Asset.Action.Reboot:
                    result = IssueCommand(deviceID, CommandType.REBOOT, importRule, out message);
                    break;
                case Asset.Action.WipeUsers:
                    result = IssueCommand(deviceID, CommandType.WIPE_USERS, importRule, out message);
                    break;
                default:
                    MqEventLog.LogInformation("Could not find a valid action to execute for device:" + deviceID + ". Action specified was:" + action);
                    break;
            }

            // The log line carries the local time in the shared output format and, on failure, the
            // message returned by the Google call.
            string log = "";
            if (result)
            {
                log = "The action " + action + " was executed successfully on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT);
            }
            else
            {
                log = "The action " + action + " failed to execute on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + ".\n" + message;
            }
            // Written whatever the result, so the queued action text is replaced even after a
            // failure.
            fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ToDoActions, "<mqnull>");
            fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ActivityLog, log + Environment.NewLine);


            return result;
        }

        /// <summary>
        /// Sends a remote command such as REBOOT, WIPE_USERS or REMOTE_POWERWASH. Success needs a
        /// response with a CommandId above 0; a null response, a null ID or 0 sets an error message
        /// instead. An empty device ID returns false without a call.
        /// </summary>
        private bool IssueCommand(string deviceID, CommandType command, ImportRule importRule, out string message)
        {
            bool result = false;
            message = "";
            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID, MqEventLog.EventLogLevel.Information);
                try
                {
                    Google.Apis.Admin.Directory.directory_v1.Data.DirectoryChromeosdevicesIssueCommandRequest commandReq = new Google.Apis.Admin.Directory.directory_v1.Data.DirectoryChromeosdevicesIssueCommandRequest();
                    commandReq.CommandType = command.ToString();
                    var commandRequest = _gClient.SessionDispatcher.Get(importRule.ID).Customer.Devices.Chromeos.IssueCommand(commandReq, importRule.TenantID, deviceID);
                    Google.Apis.Admin.Directory.directory_v1.Data.DirectoryChromeosdevicesIssueCommandResponse commandRes = commandRequest.Execute();
                    if (commandRes != null && commandRes.CommandId != null && commandRes.CommandId > 0)
                    {
                        MqEventLog.LogInformation("The device:" + deviceID + " was sent a command:" + command + ". Google returned a command id:" + commandRes.CommandId);
                        result = true;
                    }
                    else
                    {
                        message = "Error, invalid response from Google to the command " + command + " sent to the device: " + deviceID;
                        MqEventLog.LogError(message);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    message = ex.Message;
                }
            }
            return result;
        }

    }
}
