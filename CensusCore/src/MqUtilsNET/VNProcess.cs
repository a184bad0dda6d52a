using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>Runs a program and waits for it to end.</summary>
    public class VNProcess
    {
        /// <summary>The program's exit code; a program that cannot be started throws.</summary>
        public int RunCommand(string sExePath, string sArguments)
        {
            MqEventLog.LogInformation("VNProcess.RunCommand " + sExePath + " " + sArguments);
            using (Process oProcess = Process.Start(new ProcessStartInfo(sExePath, sArguments) { UseShellExecute = false }))
            {
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }
    }
}
