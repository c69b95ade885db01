using System.Diagnostics;

namespace StorageHealthMonitor
{
    /// <summary>Opens folders and text files for the user.</summary>
    public static class Shell
    {
        /// <summary>Opens the folder in File Explorer. The quotes keep a path with spaces one argument.</summary>
        public static void OpenFolder(string path)
        {
            Process.Start("explorer.exe", "\"" + path + "\"");
        }

        /// <summary>Opens a text file, such as a log, in Notepad.</summary>
        public static void OpenText(string path)
        {
            Process.Start("notepad.exe", "\"" + path + "\"");
        }
    }
}
