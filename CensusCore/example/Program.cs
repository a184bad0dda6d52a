/*
 * Runs the example in one of two modes, chosen by the arguments. With --new-census it only lays
 * out a census folder. With a single folder argument it lays one out, opens a session on its
 * session-info file and opens the Assets project. It then inserts two records and asks a
 * RecordFinder for their IDs. The project is closed before the session.
 */
using System;
using System.IO;
using CensusCore;
using MqDBTools404;

namespace CensusExample
{
    /// <summary>
    /// Builds a census folder, opens a session and a project, adds two records and finds their IDs.
    /// Usage: CensusExample.exe FOLDER            (the whole example)
    ///        CensusExample.exe --new-census FOLDER [USER] [PASSWORD] [PROJECT]   (only the census folder)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // --new-census needs at least the folder; the user, password and project fall back to
            // admin, admin and Assets through Arg.
            if (args.Length >= 2 && args[0] == "--new-census")
            {
                string sFile = CensusFolder.Create(args[1], Arg(args, 2, "admin"), Arg(args, 3, "admin"), Arg(args, 4, "Assets"));
                Console.WriteLine("Census folder ready; its session-info file is " + sFile);
                return 0;
            }
            // Any other call must give exactly one argument, the folder; exit code 2 marks a usage
            // error.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CensusExample.exe FOLDER | --new-census FOLDER [USER] [PASSWORD] [PROJECT]");
                return 2;
            }
            // The user and password given here are the ones OpenSession is called with below, so
            // the two must match.
            string sSessionFile = CensusFolder.Create(args[0], "admin", "secret", "Assets");

            var oSession = new CensusSessionCore();
            oSession.OpenSession("admin", "secret", sSessionFile, null, Stateless: true);
            Console.WriteLine("Session opened for " + oSession.GetUserName());

            ProjectManager oProject = oSession.OpenProject("Assets");
            foreach (string sSerial in new[] { "SN-100", "SN-200" })
            {
                // Each new ID is one more than the current maximum, or 1 in an empty table; the
                // title and serial go in as the two parameters, in order.
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle], [Serial_Number]) VALUES ((SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblDts]), ?, ?)", cenDataStoreType.cenDat, "Laptop " + sSerial, sSerial);
            }
            Console.WriteLine("Added two records");

            var oFinder = new RecordFinder();
            oFinder.Initialize(oSession.CenSessionApp);
            // SN-999 matches neither of the two inserted records.
            Console.WriteLine("FindIDs: " + oFinder.FindIDs("Serial_Number", "SN-100;SN-200;SN-999"));

            oSession.CloseProject();
            oSession.CloseSession();
            return 0;
        }

        /// <summary>
        /// Returns args[i] when the array is long enough, else the default; e.g. with three
        /// arguments, Arg(args, 3, ...) gives the default.
        /// </summary>
        private static string Arg(string[] args, int i, string sDefault)
        {
            return args.Length > i ? args[i] : sDefault;
        }
    }
}
