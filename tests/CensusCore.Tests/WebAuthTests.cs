using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ASP;
using Xunit;

namespace CensusCore.Tests
{
    /// <summary>Run alone: the token test moves the process's local time zone.</summary>
    [CollectionDefinition("WebAuth", DisableParallelization = true)]
    public class WebAuthCollection
    {
    }

    [Collection("WebAuth")]
    public class WebAuthTests
    {
        private const string AUTH_URL = "https://auth.example/login";

        [Fact]
        public void TokenMatchesA24HourClockAndHoldsFiveMinutes()
        {
            using (new AfternoonTimeZone())
            {
                var oRequest = new AspRequest(new Dictionary<string, string> { { "REMOTE_ADDR", "10.0.0.5" } });
                DateTime dtNow = DateTime.Now;

                Assert.Equal(Token("10.0.0.5", dtNow), new TokenMgr().Generate(oRequest));
                Assert.True(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddMinutes(-4)), oRequest));
                Assert.False(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddMinutes(-6)), oRequest));
                Assert.False(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddHours(-12)), oRequest));
            }
        }

        /// <summary>The token as TokenMgr documents it: MD5 of REMOTE_ADDR and the minute on a 24-hour clock.</summary>
        private static string Token(string sRemoteAddr, DateTime dt)
        {
            var oHash = new StringBuilder();
            foreach (byte b in MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(sRemoteAddr + dt.ToString("yyyyMMddHHmm"))))
            {
                oHash.Append(b.ToString("X2"));
            }
            return oHash.ToString();
        }

        /// <summary>Sets the local time zone so that the local hour is 15, where a 12-hour clock differs from a 24-hour one.</summary>
        private sealed class AfternoonTimeZone : IDisposable
        {
            private readonly string m_sTZ = Environment.GetEnvironmentVariable("TZ");

            public AfternoonTimeZone()
            {
                int iOffset = 15 - DateTime.UtcNow.Hour;
                if (iOffset > 14)
                {
                    iOffset -= 24;
                }
                Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (iOffset == 0 ? "" : (iOffset > 0 ? "-" : "+") + Math.Abs(iOffset)));
                TimeZoneInfo.ClearCachedData();
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("TZ", m_sTZ);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
