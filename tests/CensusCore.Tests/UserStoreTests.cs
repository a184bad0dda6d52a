/*
 * Checks two per-user stores in the users database of a throwaway census: UserOptions saving and
 * reading option values, and SecurityManager building SQL that keeps only the widgets the
 * logged-on user may see.
 */
using System.Data;
using System.Linq;
using System.Web;
using CensusExample;
using Xunit;

namespace CensusCore.Tests
{
    public class UserStoreTests
    {
        [Fact]
        public void OptionIsInsertedThenUpdated()
        {
            using (var oCensus = new Census())
            {
                var oOptions = new UserOptions(oCensus.Open());
                // A value that was never saved reads as an empty string.
                Assert.Equal("", oOptions.GetSettingValue(7, 1));

                oOptions.SaveSettingValue(7, 1, "layout=2");
                oOptions.SaveSettingValue(8, 1, "rows=50");
                // Saving the same pair again updates its value, and the other pair is left as it
                // was.
                oOptions.SaveSettingValue(7, 1, "layout=3");

                Assert.Equal("layout=3", oOptions.GetSettingValue(7, 1));
                Assert.Equal("rows=50", oOptions.GetSettingValue(8, 1));
            }
        }

        [Fact]
        public void WidgetSqlKeepsOnlyTheWidgetsTheUserMaySee()
        {
            using (var oCensus = new Census())
            {
                int iClerk = CensusFolder.AddUser(oCensus.Folder, "clerk", "pw", "clerk@localhost");
                oCensus.WebRequest();
                var oLogon = new CensusSessionCore();
                // The logon stores its session in HttpContext.Current.Session, which the
                // argument-less CensusSessionCore below reads.
                oLogon.OpenSession("admin", "secret", oCensus.SessionFile, HttpContext.Current.Session);
                oLogon.GetUsersDataStore().ExecuteQuery("INSERT INTO [tblWidget] ([nID], [tName]) VALUES (1, 'Open'), (2, 'Admin only'), (3, 'Clerk only')");
                // Widget 2 is tied to user 1, admin, and widget 3 to the clerk; widget 1 has no
                // row and is listed for admin as well.
                oLogon.GetUsersDataStore().ExecuteQuery("INSERT INTO [tblObjectSecurity] ([nID], [nTableTypeID], [nObjectID], [nUserID]) VALUES (1, 22, 2, 1), (2, 22, 3, ?)", iClerk);

                // A later request of the same ASP.NET session.
                var oPage = new CensusSessionCore();
                string sSQL = new SecurityManager(oPage).GetAvailableObjectsSQL(SecurityManager.SecurityFeature.Widget);

                DataTable oRows = oPage.GetUsersDataStore().ExecuteQuery(sSQL).Tables[0];
                Assert.Equal(new[] { "Open", "Admin only" }, oRows.Rows.Cast<DataRow>().Select(r => (string)r["tName"]));
            }
        }
    }
}
