using System;
using System.Configuration;
using System.ServiceProcess;
using System.Timers;
using MqUtilsNET;

namespace RalmeVik
{
    /// <summary>
    /// The integration Windows service: it runs the scheduled pass at start and then on each tick of its timer,
    /// every PassIntervalMinutes (appSettings; default 5) minutes.
    /// </summary>
    public class RalmeVikService : ServiceBase
    {
        private Timer _timer;

        public RalmeVikService()
        {
            ServiceName = "RalmeVikService";
        }

        public static void Main()
        {
            ServiceBase.Run(new RalmeVikService());
        }

        protected override void OnStart(string[] args)
        {
            double minutes = Convert.ToDouble(ConfigurationManager.AppSettings["PassIntervalMinutes"] ?? "5");
            _timer = new Timer(minutes * 60000) { AutoReset = true };
            _timer.Elapsed += (sender, e) => new ServiceTasksExecuter().ExecuteAll();
            _timer.Start();
            MqEventLog.LogInformation("RalmeVik started; a pass every " + minutes + " minutes");
            System.Threading.ThreadPool.QueueUserWorkItem(state => new ServiceTasksExecuter().ExecuteAll());
        }

        protected override void OnStop()
        {
            _timer.Stop();
            MqEventLog.LogInformation("RalmeVik stopped");
        }
    }
}
