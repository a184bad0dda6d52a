using System.Collections.Generic;
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// Times named steps of a job and logs each at the Debug level when enabled. Steps nest: Stop ends the
    /// latest step that was started; Finish ends the steps left open and logs the time since the profiler was made.
    /// </summary>
    public class Profiler
    {
        private readonly bool m_bEnabled;
        private readonly Stopwatch m_oTotal = Stopwatch.StartNew();
        private readonly Stack<KeyValuePair<string, Stopwatch>> m_stkSteps = new Stack<KeyValuePair<string, Stopwatch>>();

        public Profiler(bool bEnabled)
        {
            m_bEnabled = bEnabled;
        }

        public void Start(string sStep)
        {
            if (m_bEnabled)
            {
                m_stkSteps.Push(new KeyValuePair<string, Stopwatch>(sStep, Stopwatch.StartNew()));
            }
        }

        public void Stop()
        {
            if (m_bEnabled && m_stkSteps.Count > 0)
            {
                KeyValuePair<string, Stopwatch> oStep = m_stkSteps.Pop();
                MqEventLog.LogInformation("Profiler: " + oStep.Key + " took " + oStep.Value.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
            }
        }

        public void Finish()
        {
            if (m_bEnabled)
            {
                while (m_stkSteps.Count > 0)
                {
                    Stop();
                }
                MqEventLog.LogInformation("Profiler: finished after " + m_oTotal.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
            }
        }
    }
}
