using System;
using System.IO;
using System.Xml.Serialization;

namespace StorageHealthMonitor
{
    /// <summary>Reads and writes a settings object as an XML file with XmlSerializer.</summary>
    public static class Xml
    {
        /// <summary>
        /// The object in the file, or a new one with its defaults when the file is missing or
        /// can't be read.
        /// </summary>
        public static T Load<T>(string path) where T : new()
        {
            try
            {
                if (!File.Exists(path)) return new T();
                using (FileStream stream = File.OpenRead(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (Exception ex)
            {
                AppLog.Write("Could not read " + path + ", using the defaults: " + ex.Message);
                return new T();
            }
        }

        /// <summary>Writes the whole file again through SafeFile, so a crash leaves the old copy.</summary>
        public static void Save<T>(string path, T value)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (StringWriter text = new Utf8Writer())
            {
                new XmlSerializer(typeof(T)).Serialize(text, value);
                SafeFile.WriteText(path, text.ToString(), true);
            }
        }

        // The XML declaration then says utf-8, the encoding SafeFile writes.
        class Utf8Writer : StringWriter
        {
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
        }
    }
}
