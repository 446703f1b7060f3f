/*
 * Each call builds one line with a local timestamp to the millisecond and the level, then appends
 * it under a shared lock so that lines from different threads do not interleave; any failure along
 * the way is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mirevik.Corel.PanelLauncher
{
    /// <summary>
    /// Appends timestamped lines to %TEMP%\Mirevik\corel_launcher.log, the log that the panel's
    /// error text points the user at. Logging never throws.
    /// </summary>
    internal static class PanelLauncherLog
    {
        private static readonly object Sync = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString, with its type, message and stack trace, follows the
            // message after one space.
            Write("ERROR", ex == null ? message : message + " " + ex);
        }

        private static void Write(string level, string message)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "Mirevik");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " [" + level + "] " + (message ?? string.Empty) + Environment.NewLine;
                lock (Sync)
                {
                    // Runs on every write, so a deleted folder is made again; it does nothing if
                    // the folder exists.
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "corel_launcher.log"), line, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }
}
