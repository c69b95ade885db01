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
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        + "  [" + Environment.UserName + "]  " + message + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
