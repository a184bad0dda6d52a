/*
 * Parses the command line, opens a census session, runs the import named by the third argument and
 * then prints the counters held by each matching import rule. The import name picks a connector or
 * importer and, for the later rule lookup, a source system type. The count, extension-test and
 * charges commands return before that lookup. AsyncVoid keeps the asynchronous PowerSchool calls
 * running until they end, before Main goes on.
 */
using System;
using System.Linq;
using System.Threading;
using MqCenCore;
using RecordImporter;

namespace RecordImporterExample
{
    /// <summary>
    /// Opens a trusted session on a census as the service's pass does and runs one import:
    ///   RecordImporterExample.exe SESSIONFILE USER excel-users [FILE] | excel-assets [FILE] | chrome-files
    ///     | powerschool | powerschool-count [QUERY] | powerschool-extensions | powerschool-charges | oneroster | azure-sync-all
    /// then prints the totals of each rule the import ran (of an MS-Graph rule, users then devices; the count and the extension test close the session and only log).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Session file, user and import name are required. A missing one gives exit code 2, as
            // does an unknown import name, while a session that does not open gives 1.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: RecordImporterExample.exe SESSIONFILE USER excel-users [FILE] | excel-assets [FILE] | chrome-files | azure-sync-all");
                return 2;
            }
            var session = new MqCensusSessionCore();
            if (!session.OpenTrustedSession(args[1], args[0], "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                Console.Error.WriteLine("The session did not open");
                return 1;
            }
            // The optional fourth argument is a file for the Excel imports and the query for
            // powerschool-count, and is empty when absent.
            string file = args.Length > 3 ? args[3] : "";
            // Stays ExcelFile for excel-users, excel-assets and chrome-files, whose cases do not
            // set it.
            ImportRule.SourceSystemType source = ImportRule.SourceSystemType.ExcelFile;
            switch (args[2])
            {
                case "powerschool":
                    new PowerSchoolConnector().ImportUsers(session);
                    source = ImportRule.SourceSystemType.PowerSchool;
                    break;
                case "powerschool-count":
                    AsyncVoid.Run(() => new PowerSchoolConnector().GetStudentsCount(session, file));
                    return 0;
                case "powerschool-extensions":
                    AsyncVoid.Run(() => new PowerSchoolConnector().TestPowerSchoolExtensions(session));
                    return 0;
                case "powerschool-charges":
                    new PowerSchoolConnector().SyncCharges(session);
                    return 0;
                case "oneroster":
                    new OneRosterConnector().ImportUsers(session);
                    source = ImportRule.SourceSystemType.OneRoster;
                    break;
                case "excel-users":
                    new ExcelImporter(session).ImportUsers(file);
                    break;
                case "excel-assets":
                    new ExcelImporter(session).ImportAssets(false, file);
                    break;
                case "chrome-files":
                    AssetConverter<object, object>.ImportFromFile(session, 0, 0);
                    break;
                case "azure-sync-all":
                    new AzureImporter(session).SyncAll();
                    source = ImportRule.SourceSystemType.MSGraph;
                    break;
                default:
                    Console.Error.WriteLine("Unknown import " + args[2]);
                    return 2;
            }
            // Only rules of the source type set by the switch are listed, Users rules before
            // Builtin ones.
            foreach (ImportRule rule in ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, source, session).Concat(ImportRuleCollection.Load(ImportRule.ImportEntityType.Builtin, source, session)))
            {
                Console.WriteLine(string.Format("Rule {0}: processed {1}, added {2}, synchronized {3}, errors {4}", rule.Name,
                    rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added),
                    rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Errors))
                    + (source != ImportRule.SourceSystemType.MSGraph ? "" : string.Format("; devices: processed {0}, added {1}, synchronized {2}", rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2),
                    rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2))));
            }
            session.CloseSession();
            return 0;
        }
    }

    /// <summary>Runs an async void method and waits until it has finished, through the operations it reports to its synchronization context.</summary>
    public class AsyncVoid : SynchronizationContext
    {
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();
        private int _running;

        /// <summary>
        /// Counts the async void operations started under this context and blocks until that count
        /// is back at zero. start must call an async void method; otherwise no operation starts,
        /// _done is never set and Wait does not return.
        /// </summary>
        public static void Run(Action start)
        {
            var context = new AsyncVoid();
            SynchronizationContext previous = Current;
            SetSynchronizationContext(context);
            try
            {
                start();
            }
            finally
            {
                // start returns at the method's first incomplete await, and restoring the caller's
                // context then keeps AsyncVoid from staying Current on this thread; the async void
                // method's builder already holds its own reference to the context.
                SetSynchronizationContext(previous);
            }
            context._done.Wait();
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref _running);
        }

        public override void OperationCompleted()
        {
            // One async void call raises _running to 1 and its end brings it to 0, which releases
            // Wait. Nested async void calls started meanwhile raise the count further, so Wait
            // ends only after the last of them.
            if (Interlocked.Decrement(ref _running) == 0)
            {
                _done.Set();
            }
        }
    }
}
