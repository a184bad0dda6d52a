using System;
using MqCenCore;
using RecordImporter;

namespace RecordImporterExample
{
    /// <summary>
    /// Opens a trusted session on a census as the service's pass does and runs one import:
    ///   RecordImporterExample.exe SESSIONFILE USER excel-users [FILE] | excel-assets [FILE] | chrome-files | azure-sync-all
    /// then prints the totals of each Excel rule (of each MS-Graph rule after azure-sync-all, users then devices).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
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
            string file = args.Length > 3 ? args[3] : "";
            switch (args[2])
            {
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
                    foreach (ImportRule rule in ImportRuleCollection.Load(ImportRule.ImportEntityType.Builtin, ImportRule.SourceSystemType.MSGraph, session))
                    {
                        Console.WriteLine(string.Format("Rule {0}: users processed {1}, added {2}, synchronized {3}; devices processed {4}, added {5}, synchronized {6}; errors {7}", rule.Name,
                            rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added),
                            rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2),
                            rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2),
                            rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Errors)));
                    }
                    session.CloseSession();
                    return 0;
                default:
                    Console.Error.WriteLine("Unknown import " + args[2]);
                    return 2;
            }
            foreach (ImportRule rule in session.ImportRules.GetTenantImportRules(MqCensus.SrcLibraryType.ExcelFile))
            {
                Console.WriteLine(string.Format("Rule {0}: processed {1}, added {2}, synchronized {3}, errors {4}", rule.Name,
                    rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added),
                    rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized), rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Errors)));
            }
            session.CloseSession();
            return 0;
        }
    }
}
