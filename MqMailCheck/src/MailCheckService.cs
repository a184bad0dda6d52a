/*
 * Runs the mail check as a Windows service that drives a background thread. OnStart creates and
 * starts MailCheckThread, whose loop runs an IncomingMailMonitor pass at once and again after each
 * wait of serviceFrequency. OnStop sets the event that ends the wait and joins the thread, so the
 * service stops only after the pass in progress has finished.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using MqUtilsNET;

namespace MqMailCheck
{
    /// <summary>
    /// The mail-check Windows service: while it runs, its thread checks every project's mailboxes.
    /// </summary>
    public class MailCheckService : ServiceBase
    {
        private MailCheckThread _thread;

        public MailCheckService()
        {
            ServiceName = "MqMailCheck";
        }

        public static void Main()
        {
            ServiceBase.Run(new MailCheckService());
        }

        protected override void OnStart(string[] args)
        {
            _thread = new MailCheckThread();
            _thread.Start();
        }

        protected override void OnStop()
        {
            _thread.Stop();
        }
    }

    /// <summary>
    /// Runs one IncomingMailMonitor: a pass at start, then one every serviceFrequency, until Stop.
    /// </summary>
    public class MailCheckThread : IMqServiceThread
    {
        /// <summary>
        /// Stop sets this and nothing resets it, so calling Start again on the same object after
        /// Stop runs a single pass.
        /// </summary>
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private Thread _thread;

        public bool Running { get; private set; }

        public void Start()
        {
            Running = true;
            _thread = new Thread(Run) { Name = "MqMailCheck", IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            Running = false;
            _stopped.Set();
            _thread.Join();
        }

        private void Run()
        {
            var monitor = new IncomingMailMonitor { ParentThread = this };
            MqEventLog.LogInformation("MqMailCheck started; a pass every " + monitor.serviceFrequency);
            do
            {
                monitor.Start();
            } while (!_stopped.WaitOne(monitor.serviceFrequency));
            MqEventLog.LogInformation("MqMailCheck stopped");
        }
    }
}
