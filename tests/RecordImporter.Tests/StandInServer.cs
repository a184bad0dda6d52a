/*
 * Starts a stub server executable under mono on a free loopback port, blocks until it reports that
 * it is listening, and kills it on Dispose. Tests hand URL to the code they point at it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RecordImporter.Tests
{
    /// <summary>A stand-in server of stubs/ (NAME/bin/Debug/NAME.exe PORT DATAFILE) started on a free port for one test.</summary>
    public sealed class StandInServer : IDisposable
    {
        public readonly int Port;
        private readonly Process m_oServer;

        public StandInServer(string sName, string sDataFile)
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so the server can bind it.
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            Port = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            string sExe = Path.Combine(ImportCensus.Root, "stubs", sName, "bin/Debug", sName + ".exe");
            m_oServer = Process.Start(new ProcessStartInfo("mono", sExe + " " + Port + " " + sDataFile) { UseShellExecute = false, RedirectStandardOutput = true });
            string sLine;
            // Lines are read until one starts with "listening on", or until output ends if the
            // server exits first.
            while ((sLine = m_oServer.StandardOutput.ReadLine()) != null && !sLine.StartsWith("listening on"))
            {
            }
            // The rest of the output is drained in the background, so the server never stalls on a
            // full stdout pipe.
            m_oServer.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        }

        public string URL
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public void Dispose()
        {
            m_oServer.Kill();
            m_oServer.WaitForExit();
        }
    }
}
