using System;
using System.IO;

namespace Core
{
    public class CoreManager
    {
        public static readonly CoreManager Instance = new CoreManager();

        private readonly object logLock = new object();

        private readonly string errorLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors.log");

        /// <summary>
        /// Appends the error to the program's error log.
        /// </summary>
        public void AddError(string message, int code)
        {
            // The lock lets callers on other threads in this process write one whole line at a
            // time.
            lock (logLock)
            {
                // The "s" format is the sortable pattern yyyy-MM-ddTHH:mm:ss in local time, with
                // no zone.
                File.AppendAllText(errorLogPath, DateTime.Now.ToString("s") + " [" + code + "] " + message + Environment.NewLine);
            }
        }
    }
}
