/*
 * Tests ScheduledTask timing against rows inserted into Project_1's tblDts, which
 * Session.Settings.GetScheduledTask reads for each RecordIDs value. The first test sets Interval,
 * LastRun and RunNow to cover every due and not-due case, and one value has no row at all. The
 * second test checks that ExecuteIfTimeToRun calls the callback only for an enabled, due task, and
 * writes LastRun only when the callback returns true.
 */
using System;
using MqCenCore;
using RecordImporter.Tests;
using Xunit;

namespace RalmeVik.Tests
{
    public class ScheduleTests
    {
        private static ScheduledTask Task(ImportCensus census, ConfigurationItem.RecordIDs record)
        {
            return census.Session.Settings.GetScheduledTask(record);
        }

        [Fact]
        public void ScheduledTask_IsDueWhenItsIntervalHasPassedOrARunIsAskedFor()
        {
            using (var census = new ImportCensus())
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), earlier = DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss");
                // Row 103 has never run and row 104 ran just now. Row 105 ran two hours back,
                // which passes an interval of 60. Row 106 has no interval, and row 107 ran just
                // now but has RunNow set. The asserts below expect true, false, true, false and
                // true in that order.
                census.Sql("Project_1", "INSERT INTO tblDts (nID, Interval, LastRun, RunNow) VALUES (103, 60, NULL, 0), (104, 60, ?, 0), (105, 60, ?, 0), (106, NULL, NULL, 0), (107, 60, ?, 1)", now, earlier, now);

                Assert.True(Task(census, ConfigurationItem.RecordIDs.SCCM_Exporter).IsTimeToRun());
                Assert.False(Task(census, ConfigurationItem.RecordIDs.VAM_Exporter).IsTimeToRun());
                Assert.True(Task(census, ConfigurationItem.RecordIDs.NCM_SolarWinds_Integration).IsTimeToRun());
                Assert.False(Task(census, ConfigurationItem.RecordIDs.Software_Discovery_Scanner_Interval).IsTimeToRun());
                Assert.True(Task(census, ConfigurationItem.RecordIDs.Actions_Execution_Interval).IsTimeToRun());
                // This value has no inserted row, so it is not due.
                Assert.False(Task(census, ConfigurationItem.RecordIDs.DeleteSampleData).IsTimeToRun());
            }
        }

        [Fact]
        public void ExecuteIfTimeToRun_RunsAnEnabledDueTask_AndRecordsTheRunOnlyWhenItIsDone()
        {
            using (var census = new ImportCensus())
            {
                // Row 106 has an interval and row 107 has none, so SetEnabledFromInterval should
                // enable only the first.
                census.Sql("Project_1", "INSERT INTO tblDts (nID, Interval) VALUES (106, 60), (107, NULL)");
                ScheduledTask discovery = Task(census, ConfigurationItem.RecordIDs.Software_Discovery_Scanner_Interval);
                ScheduledTask actions = Task(census, ConfigurationItem.RecordIDs.Actions_Execution_Interval);
                discovery.SetEnabledFromInterval();
                actions.SetEnabledFromInterval();
                int runs = 0;

                // The callback returns false, so the call returns false and LastRun stays NULL;
                // the task remains due.
                Assert.False(discovery.ExecuteIfTimeToRun(s => { runs++; return false; }));
                Assert.Equal(DBNull.Value, census.Sql("Project_1", "SELECT LastRun FROM tblDts WHERE nID = 106"));
                // This time the callback returns true, so the run is recorded.
                Assert.True(discovery.ExecuteIfTimeToRun(s => { runs++; return s != null; }));
                // A freshly loaded task for row 106 reads the LastRun just written, is no longer
                // due, and does not call its callback.
                Assert.False(Task(census, ConfigurationItem.RecordIDs.Software_Discovery_Scanner_Interval).ExecuteIfTimeToRun(s => { runs++; return true; }));
                // Row 107 was disabled because it has no interval, so it does not run.
                Assert.False(actions.ExecuteIfTimeToRun(s => { runs++; return true; }));
                // Only the two discovery calls ran the callback.
                Assert.Equal(2, runs);
                Assert.Equal(0, census.Sql("Project_1", "SELECT Enabled FROM tblDts WHERE nID = 107"));
            }
        }
    }
}
