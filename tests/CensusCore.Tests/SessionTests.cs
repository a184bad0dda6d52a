/*
 * Checks opening and closing census sessions against a throwaway census whose user admin has
 * password "secret". It covers a stateless open with an ExecuteQuery round trip and the refusal of
 * bad credentials. It also covers an open with a Base64 password inside a web request, where the
 * session is kept in the ASP.NET session and picked up by a later CensusSessionCore.
 */
using System;
using System.Text;
using Xunit;

namespace CensusCore.Tests
{
    public class SessionTests
    {
        [Fact]
        public void StatelessSessionOpensProjectAndRunsQueries()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                Assert.Equal("admin", oSession.GetUserName());
                Assert.Equal("All", oSession.GetRealm());

                ProjectManager oProject = oSession.OpenProject("Assets");
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle]) VALUES (7, 'Laptop')");
                Assert.Equal("Laptop", oProject.ExecuteQuery("SELECT [tTitle] FROM [tblDts] WHERE [nID] = 7").Tables[0].Rows[0][0]);

                oSession.CloseProject();
                oSession.CloseSession();
                // After CloseSession the user name reads as empty instead of throwing.
                Assert.Equal("", oSession.GetUserName());
            }
        }

        [Fact]
        public void WrongPasswordOrUnknownUserDoesNotOpen()
        {
            using (var oCensus = new Census())
            {
                Assert.Throws<UnauthorizedAccessException>(() => oCensus.Open("admin", "wrong"));
                Assert.Throws<UnauthorizedAccessException>(() => oCensus.Open("nobody", "secret"));
            }
        }

        [Fact]
        public void EncryptedPasswordOpensFromTheWebRequestsFolder()
        {
            using (var oCensus = new Census())
            {
                var oContext = oCensus.WebRequest();
                var oSession = new CensusSessionCore();
                // The third argument marks the password as Base64-encoded.
                var oResult = oSession.OpenSession("admin", Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")), true);

                Assert.True(oResult.Result);
                Assert.Equal("admin", oResult.Data.User);
                Assert.True(oSession.DoesSessionExist());
                // The session is kept under "MqSession" in the ASP.NET session, which is where a
                // later page finds it.
                Assert.Same(oSession.ActualSession, oContext.Session["MqSession"]);

                var oNextPage = new CensusSessionCore();
                // UseActiveSession picks up the stored session without any credentials.
                oNextPage.UseActiveSession();
                Assert.Equal("admin", oNextPage.GetUserName());
                oNextPage.CloseAllConnections();

                Assert.False(new CensusSessionCore().OpenSession("admin", Convert.ToBase64String(Encoding.UTF8.GetBytes("bad")), true).Result);
                // Where OpenSession returns a failed result, these constructors throw
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => new CensusSessionCore("admin", "bad"));
                Assert.Throws<InvalidOperationException>(() => new CensusSessionCore("nobody"));
            }
        }
    }
}
