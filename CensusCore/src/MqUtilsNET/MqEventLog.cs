using System;
using System.Configuration;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>How much a message matters (the Google client's log lines).</summary>
    public enum EventLogSeverity
    {
        Information,
        Critical
    }

    /// <summary>
    /// The product's log. Each line (time, level, text) goes to the console and, when the appSettings key
    /// "MqEventLogFolder" names a folder (a relative one is taken from the program's folder), is appended to MqEventLog.log in it. Information messages more
    /// detailed than the level named by the appSettings key "MqEventLogLevel" (default Information) are
    /// dropped; errors and warnings always pass. Logging never throws.
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>
        /// From the least to the most detailed; a message passes when its level is not after the configured one.
        /// - NoLogging: as the configured level nothing but errors and warnings is written; a message given this
        ///   level is never written (its caller silenced it).
        /// - LogAlways, Always: lines that must be seen at any level.
        /// - Critical, Error, Warning: severities, the most serious first.
        /// - Minimal, Low, Minor: a few summary lines per job (mails found in a mailbox, "no attachment was added").
        /// - Normal, Medium, INFO, Information: the ordinary run of a job; Information is the default.
        /// - High: the steps of one operation (DtsAttachments logs each step at High and its failure at Low).
        /// - UserActivity, LogAudits, LogToServer: one line per user, asset or record handled.
        /// - SimpleScreenMessage, Level_1: the progress lines of an import rule, several per page of records.
        /// - Debug_Zero, Debug, GetAuthorizedSession, DebugHigh: developer lines, the last two once per web request.
        /// - Trace, Verbose, VerboseDetail, VerboseDebugMessage, DetailedDebugInfo: values, SQL texts and
        ///   serialized objects.
        /// - Full: everything.
        /// </summary>
        public enum EventLogLevel
        {
            NoLogging,
            LogAlways,
            Always,
            Critical,
            Error,
            Warning,
            Minimal,
            Low,
            Minor,
            Normal,
            Medium,
            INFO,
            Information,
            High,
            UserActivity,
            LogAudits,
            LogToServer,
            SimpleScreenMessage,
            Level_1,
            Debug_Zero,
            Debug,
            GetAuthorizedSession,
            DebugHigh,
            Trace,
            Verbose,
            VerboseDetail,
            VerboseDebugMessage,
            DetailedDebugInfo,
            Full
        }

        private const string LOG_FILE_NAME = "MqEventLog.log";
        private const string SETTING_FOLDER = "MqEventLogFolder";
        private const string SETTING_LEVEL = "MqEventLogLevel";

        private static readonly object s_oLock = new object();

        /// <summary>The configured level as a number (its position in EventLogLevel, or the number the setting holds).</summary>
        public static int CurrentLogLevel
        {
            get { return (int)ConfiguredLevel(); }
        }

        public static void LogInformation(string sMessage, EventLogLevel level = EventLogLevel.Information, string sSource = null)
        {
            if (level == EventLogLevel.NoLogging || level > ConfiguredLevel())
            {
                return;
            }
            Write(level.ToString(), sSource, sMessage);
        }

        /// <summary>A Critical message is always written; an Information one at the Information level.</summary>
        public static void LogInformation(string sMessage, EventLogSeverity eSeverity)
        {
            LogInformation(sMessage, eSeverity == EventLogSeverity.Critical ? EventLogLevel.Critical : EventLogLevel.Information);
        }

        public static void LogWarning(string sMessage, EventLogLevel level = EventLogLevel.Warning)
        {
            Write(EventLogLevel.Warning.ToString(), null, sMessage);
        }

        /// <summary>Logs the exception and gives it back, so that a caller can write throw MqEventLog.LogError(ex).</summary>
        public static Exception LogError(Exception ex)
        {
            Write(EventLogLevel.Error.ToString(), null, ex == null ? "(no exception)" : ex.ToString());
            return ex;
        }

        public static Exception LogError(Exception ex, EventLogLevel level)
        {
            return LogError(ex);
        }

        public static Exception LogError(Exception ex, string sMessage)
        {
            Write(EventLogLevel.Error.ToString(), null, sMessage + Environment.NewLine + (ex == null ? "(no exception)" : ex.ToString()));
            return ex;
        }

        public static void LogError(string sMessage, EventLogLevel level = EventLogLevel.Error)
        {
            Write(EventLogLevel.Error.ToString(), null, sMessage);
        }

        private static EventLogLevel ConfiguredLevel()
        {
            EventLogLevel eLevel;
            string sLevel = Setting(SETTING_LEVEL);
            if (string.IsNullOrWhiteSpace(sLevel) || !Enum.TryParse(sLevel.Trim(), true, out eLevel))
            {
                eLevel = EventLogLevel.Information;
            }
            return eLevel;
        }

        private static string Setting(string sKey)
        {
            try
            {
                return ConfigurationManager.AppSettings[sKey];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write(string sLevel, string sSource, string sMessage)
        {
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + sLevel + "] "
                           + (string.IsNullOrEmpty(sSource) ? "" : "(" + sSource + ") ") + sMessage;
            lock (s_oLock)
            {
                try
                {
                    Console.WriteLine(sLine);
                    string sFolder = Setting(SETTING_FOLDER);
                    if (!string.IsNullOrWhiteSpace(sFolder))
                    {
                        sFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sFolder);
                        Directory.CreateDirectory(sFolder);
                        File.AppendAllText(Path.Combine(sFolder, LOG_FILE_NAME), sLine + Environment.NewLine);
                    }
                }
                catch (Exception)
                {
                    // The log must not break its caller.
                }
            }
        }
    }
}
