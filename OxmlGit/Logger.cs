using System;
using System.IO;

namespace OxmlGit
{
    /// <summary>
    /// Diagnostics for all three add-ins, one time-stamped line per call, in the same per-user
    /// DocSnap folder as the Word add-in's own log. Logging never throws into the host.
    /// </summary>
    public static class Logger
    {
        internal static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DocSnap");

        public static void Log(string source, string message)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                File.AppendAllText(Path.Combine(Dir, "addin.log"), $"[{ts}] [{source}] {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
