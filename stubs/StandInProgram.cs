// Stand-in for the programs the integration pass launches (VNConfigUtils.exe, MqSWDisc.exe, VNExtConnector.exe):
// each only logs that it was called and with what arguments.
using System;

public static class StandInProgram
{
    public static int Main(string[] args)
    {
        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [Information] Stand-in " + AppDomain.CurrentDomain.FriendlyName + " called with: " + string.Join(" ", args));
        return 0;
    }
}
