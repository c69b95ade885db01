using System;
using System.Globalization;
using System.IO;

namespace StorageHealthMonitor
{
    /// <summary>
    /// The program's diagnostic log, app.log under MachinePaths.Root. Writing never throws: it is
    /// called from catch blocks, and a user without write access to the root just loses the line.
    /// </summary>
    public static class AppLog
    {
        static readonly object Gate = new object();

        public static string FilePath { get { return Path.Combine(MachinePaths.Root, "app.log"); } }

        public static void Write(string message)
        {
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(MachinePaths.Root);
                    // Past 1 MB the log moves to app.old.log, so at most two files are kept.
                    FileInfo file = new FileInfo(FilePath);
                    if (file.Exists && file.Length > 1024 * 1024)
                    {
                        string old = Path.Combine(MachinePaths.Root, "app.old.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(FilePath, old);
                    }
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + "  [" + Environment.UserName + "]  " + message + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
