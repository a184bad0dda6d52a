/*
 * Base for connectors that fetch data by running an external exporter program and then loading the
 * exported files through import rules. The constructor loads the connector's scheduled-task record
 * from the Setup project and prepares the export folder named by the subclass. ExecuteImportTasks
 * is the entry point. It builds the subclass through reflection and, when the record is enabled,
 * calls GetDataFromSource and then Import. GetDataFromSource runs the exporter only when the
 * record asks for the local connector and its schedule is due. Import runs on every enabled pass,
 * whether or not the exporter ran this time.
 */
using System;
using System.IO;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RalmeVik
{
    abstract class BaseExtConnectorManager
    {
        protected ScheduledTask _importRec;
        protected MqCensusSessionCore _session;
        public BaseExtConnectorManager(MqCensusSessionCore session, ConfigurationItem.RecordIDs configItemID)
        {
            _session = session;
            _importRec = new ScheduledTask(_session.Projects.Get(VNProject.ProjTemplate.Setup), configItemID);
            _importRec.SetEnabledFromInterval();
            MqEventLog.LogInformation("BaseExtConnectorManager.BaseExtConnectorManager Connector initializing:" + configItemID);

            //Setup executer
            var setup = new ExtConnectorSetup();
            // This reads the abstract DATA_EXPORT_FOLDER from inside the base constructor. It
            // works because a subclass's auto-property initializer runs before the base
            // constructor, so subclasses must set the folder that way and not in their constructor
            // body.
            setup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER));
        }

        public bool Enabled
        {
            get { return _importRec.Enabled == MqUtilsNET.YesNo.Values.Yes; }
        }

        public static void ExecuteImportTasks<T>(MqCensusSessionCore session) where T : BaseExtConnectorManager
        {
            try
            {
                if (session != null)
                {
                    // T must have a constructor that takes just the session; otherwise
                    // CreateInstance throws and the catch below logs the error.
                    var connector = Activator.CreateInstance(typeof(T), new object[] { session }) as T;

                    if (connector.Enabled)
                    {
                        connector.GetDataFromSource();
                        connector.Import();
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        protected void GetDataFromSource()
        {
            try
            {
                if (_importRec != null && _importRec.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.UseLocalConnector) == 1)
                {
                    MqEventLog.LogInformation("BaseExtConnectorManager.GetDataFromSource. Using local connector to retrieve data from external source.", MqEventLog.EventLogLevel.Verbose);
                    if (_importRec.IsTimeToRun())
                    {
                        if (this.ExportDataFromSource())
                            _importRec.FinishRun();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        protected bool ExportDataFromSource()
        {
            try
            {
                //Run exporter
                string exe = Path.Combine(VIZORInstallationPaths.DataExportFolder(), this.DATA_EXPORT_FOLDER, ExtConnector.EXPORTER_EXE);
                var p = new VNProcess();

                p.RunCommand(exe, "");
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        protected abstract string DATA_EXPORT_FOLDER {get;}

        public abstract void Import();
    }
}
