using System;
using System.IO;
namespace TalnoZa
{
    /// <summary>
    /// Appends time-stamped lines to TalnoZa.log beside the executable. The last error is kept
    /// for getLastError. Logging never throws into its caller.
    /// </summary>
    public static class Logger
    {
        private static readonly object fileLock = new object();
        private static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalnoZa.log");
        private static volatile string lastError = string.Empty;

        public static string LastError
        {
            get { return lastError; }
        }

        public static void Log(string message, bool isError)
        {
            try
            {
                if (isError)
                {
                    lastError = message;
                }
                lock (fileLock)
                {
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + (isError ? " ERROR " : " ") + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
