// Stand-in for the L2 logger: appends "time LEVEL text" lines to Logs/L2Logon.log under the
// working folder, or to Logs/<user>/L2Logon.log once UpdateLoggerLocation has named the user.
using System;
using System.IO;

namespace L2.GeneralFunctionLibrary.Logger
{
    public enum LogLevel { VERBOSE, INFO, ERROR, CRITICAL }

    public static class Logger
    {
        private static readonly object Sync = new object();
        private static string _folder = "Logs";

        private static string LogFile
        {
            get { return Path.Combine(_folder, "L2Logon.log"); }
        }

        public static void UpdateLoggerLocation(string user)
        {
            _folder = Path.Combine("Logs", user.ToLower());
        }

        public static void Log(LogLevel level, string text)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, System.Environment.NewLine));
            }
        }

        public static void LogInfo(string text) { Log(LogLevel.INFO, text); }
        public static void LogError(string text) { Log(LogLevel.ERROR, text); }
        public static void LogError(string text, Exception e) { Log(LogLevel.ERROR, text + ": " + e); }
        public static void LogCritical(string text) { Log(LogLevel.CRITICAL, text); }
    }
}
