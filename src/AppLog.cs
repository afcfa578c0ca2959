/*
 * Appends timestamped lines to a per-user log file under a process-wide lock, rotating it to a
 * single .1 backup once it reaches 2 MB. Write catches every exception, so logging does not throw
 * into its callers.
 */
using System;
using System.IO;
using System.Text;

namespace BrivoDor.Win7
{
    internal static class AppLog
    {
        private static readonly object Gate = new object();
        private const long MaxBytes = 2L * 1024 * 1024; // 2MB 一轮转

        public static string LogFile
        {
            get { return Path.Combine(AppConfig.LogFolder, "app.log"); }
        }

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppConfig.LogFolder);
                    RotateIfNeeded();
                    var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                    File.AppendAllText(LogFile, line, Encoding.UTF8);
                }
            }
            catch { }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                var info = new FileInfo(LogFile);
                // Example: an app.log of 2,097,152 bytes is moved to app.log.1, replacing any
                // older backup, and the next line starts a new file.
                if (!info.Exists || info.Length < MaxBytes) return;
                var old = LogFile + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(LogFile, old);
            }
            catch { }
        }
    }
}
