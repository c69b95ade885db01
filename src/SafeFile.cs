using System.IO;
using System.Text;

namespace StorageHealthMonitor
{
    /// <summary>Replaces a file's contents so the file is always either the old or the new text.</summary>
    public static class SafeFile
    {
        /// <summary>
        /// Writes the text to path + ".tmp", flushes it to the disk, then puts it in place of the
        /// file. bom adds the UTF-8 byte order mark.
        /// </summary>
        public static void WriteText(string path, string text, bool bom)
        {
            string temp = path + ".tmp";
            byte[] bytes = new UTF8Encoding(bom).GetPreamble();
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
