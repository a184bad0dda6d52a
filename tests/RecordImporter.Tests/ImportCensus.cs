/*
 * Builds a throwaway census for one test. The constructor runs the example make-census.sh script
 * into a new temp folder and opens a session on the CenInfoSession.xml the script writes. Dispose
 * closes that session and deletes the folder. Tests reach the census's SQLite stores directly
 * through Sql, place import files with RuleFolder, WriteCsv and WriteXlsx, and use MakeDue to let
 * a rule run again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using Mono.Data.Sqlite;
using MqCenCore;

namespace RecordImporter.Tests
{
    /// <summary>
    /// A census made by RecordImporter/example/make-census.sh (rule 1 "Excel users", rule 2 "Excel assets", projects
    /// 1 Import Rules, 2 Assets, 3 Users), with a trusted session on it.
    /// </summary>
    public sealed class ImportCensus : IDisposable
    {
        /// <summary>
        /// Four levels above the folder of the test binary; the script and stubs paths are built
        /// from it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A new GUID per instance, so every census lives in its own folder and tests never share
        /// files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));
        public readonly MqCensusSessionCore Session = new MqCensusSessionCore();

        public ImportCensus()
        {
            var oInfo = new ProcessStartInfo("bash", Path.Combine(Root, "RecordImporter/example/make-census.sh") + " " + Folder) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process oScript = Process.Start(oInfo))
            {
                // Standard output is read to its end before WaitForExit, so the script cannot
                // block on a full pipe while the test waits for it.
                oScript.StandardOutput.ReadToEnd();
                oScript.WaitForExit();
            }
            // The session opens only after the script has exited, because it reads
            // CenInfoSession.xml from the folder the script filled.
            Session.OpenTrustedSession("service", Path.Combine(Folder, "CenInfoSession.xml"), "TRUSTED_SESSION_KEY_PLACEHOLDER");
        }

        /// <summary>Runs SQL on a store of the census (Licenses, Users or Project_N), its values bound to its ? marks; the first value of the first row.</summary>
        public object Sql(string sStore, string sSQL, params object[] aValues)
        {
            // Each call opens and closes its own connection to the store's .db file in the folder,
            // so nothing stays open between calls.
            using (var oConn = new SqliteConnection("Data Source=" + Path.Combine(Folder, sStore + ".db")))
            using (var oCmd = new SqliteCommand(sSQL, oConn))
            {
                oConn.Open();
                // Values bind in order to the unnamed ? marks, so their order must follow the
                // marks in the SQL.
                foreach (object oValue in aValues)
                {
                    oCmd.Parameters.Add(new SqliteParameter { Value = oValue });
                }
                // ExecuteScalar returns the first column of the first row, or null when there is
                // no row. COUNT(*) comes back as a long, which is why the tests expect values such
                // as 6L.
                return oCmd.ExecuteScalar();
            }
        }

        /// <summary>The folder whose files the rule imports.</summary>
        public string RuleFolder(int iRule)
        {
            // CreateDirectory also returns a folder that already exists, so calling this twice for
            // a rule gives the same path.
            return Directory.CreateDirectory(Path.Combine(Folder, "Files_1", "ImportFiles", iRule.ToString())).FullName;
        }

        /// <summary>Makes the rule due again.</summary>
        public void MakeDue(int iRule)
        {
            // A NULL LastRun in the rule's Project_1 row is what lets the importers run the rule
            // again, as the tests that call this show.
            Sql("Project_1", "UPDATE tblDts SET LastRun = NULL WHERE nID = ?", iRule);
        }

        public static void WriteCsv(string sPath, params string[][] aRows)
        {
            // Cells are joined with commas exactly as given, with no quoting. An existing file is
            // replaced, which the tests rely on to rewrite a rule's input between runs.
            File.WriteAllLines(sPath, aRows.Select(r => string.Join(",", r)));
        }

        /// <summary>Writes a one-sheet .xlsx whose cells are inline strings.</summary>
        public static void WriteXlsx(string sPath, params string[][] aRows)
        {
            // The package holds five parts: content types, the package relationship to the
            // workbook, a workbook with one sheet, the workbook's relationship to sheet1.xml, and
            // the sheet itself.
            using (ZipArchive oZip = ZipFile.Open(sPath, ZipArchiveMode.Create))
            {
                Entry(oZip, "[Content_Types].xml", "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/>"
                    + "<Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/></Types>");
                Entry(oZip, "_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='xl/workbook.xml'/></Relationships>");
                Entry(oZip, "xl/workbook.xml", "<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='Sheet1' sheetId='1' r:id='r1'/></sheets></workbook>");
                Entry(oZip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet' Target='worksheets/sheet1.xml'/></Relationships>");
                // Rows are numbered from 1 and cells carry no column reference, so a cell's
                // position in its row gives its column. Values are XML-escaped.
                Entry(oZip, "xl/worksheets/sheet1.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData>"
                    + string.Concat(aRows.Select((r, i) => "<row r='" + (i + 1) + "'>" + string.Concat(r.Select(c => "<c t='inlineStr'><is><t>" + SecurityElement.Escape(c) + "</t></is></c>")) + "</row>"))
                    + "</sheetData></worksheet>");
            }
        }

        private static void Entry(ZipArchive oZip, string sName, string sXml)
        {
            // Disposing the writer closes the entry stream. A ZipArchive in Create mode allows
            // only one open entry at a time, so each entry must close before the next CreateEntry.
            using (var oWriter = new StreamWriter(oZip.CreateEntry(sName).Open()))
            {
                oWriter.Write(sXml);
            }
        }

        public void Dispose()
        {
            // The session is closed before the folder holding its CenInfoSession.xml and stores is
            // deleted recursively.
            Session.CloseSession();
            Directory.Delete(Folder, true);
        }
    }
}
