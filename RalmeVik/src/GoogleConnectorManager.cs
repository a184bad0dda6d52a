/*
 * Wraps the first Users import rule whose source is Google. The constructor copies that rule's
 * enabled state. Sync launches VNConfigUtils.exe from the running assembly's folder with a
 * task-type number: a full sync when the rule's schedule is due, and a license-only sync
 * otherwise.
 */
using System.IO;
using System.Reflection;
using MqCenCore;
using RecordImporter;
using VNDBUtils;

namespace RalmeVik
{
    internal class GoogleConnectorManager
    {
        private bool _enabled;
        private MqCensusSessionCore _session;
        private ImportRule _gIntegr;

        public GoogleConnectorManager(MqCensusSessionCore session)
        {
            _session = session;
            _gIntegr = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.Google, session);

            // If no matching rule exists, _enabled keeps its default of false.
            if (this._gIntegr != null)
                this._enabled = _gIntegr.Enabled;

            MqUtilsNET.MqEventLog.LogInformation("GSuiteConnector.IsEnabled: " + _enabled.ToString());
        }


        public bool IsEnabled
        {
            get { return _enabled; }
        }

        public void Import()
        {

        }

        public void Sync()
        {
            var exec = new MqUtilsNET.VNProcess();
            ScheduledTask schTask = this._gIntegr.GetScheduledTask();
            if (schTask != null)
            {
                bool isTimeToRun = schTask.IsTimeToRun();
                //Log Continuation if not time to run new Imports
                if (!isTimeToRun)
                    new ImportContinuation(this._gIntegr, this._session.Projects.Get(VNProject.ProjTemplate.Assets));

                // The argument is a space followed by the enum's integer value. When the schedule
                // is not due, an ImportContinuation for the Assets project is created before the
                // license-only run.
                if (isTimeToRun)
                    exec.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe"), " " + (int)BLProvider.TaskType.GGl_Google_Sync);
                else
                    exec.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe"), " " + (int)BLProvider.TaskType.GGl_Google_ONLY_LICENSE_SYNC);
            }
        }
    }
}
