using System;
using System.IO;

namespace StorageHealthMonitor
{
    /// <summary>A file a recovery scan found, in the file table, the Recycle Bin or by its contents.</summary>
    public class FoundFile
    {
        public string Name = "", Folder = "";
        public long Size;
        public DateTime? Modified, Deleted;
        public bool IsDeleted;
        /// <summary>Photos, Videos, Music, Documents, Archives, Mail or Other.</summary>
        public string Kind = "";
        /// <summary>3 when its data is most likely whole, 2 partly overwritten, 1 probably overwritten, 0 not known.</summary>
        public int Chance;
        public string State = "";
        /// <summary>Writes the data to the stream and returns how many bytes couldn't be read.</summary>
        public Func<Stream, Func<bool>, long> Save;
        /// <summary>A file still whole on the drive (in the Recycle Bin), copied as it is; null otherwise.</summary>
        public string SavePath;
        /// <summary>Chosen in the list for recovery.</summary>
        public bool Checked;

        public static string KindOf(string name)
        {
            string ext = "|" + Path.GetExtension(name).TrimStart('.').ToLowerInvariant() + "|";
            if (ext == "||") return "Other";
            if ("|jpg|jpeg|png|gif|bmp|tif|tiff|heic|heif|avif|webp|psd|cr2|cr3|nef|arw|dng|orf|rw2|pef|raf|srw|".Contains(ext)) return "Photos";
            if ("|mp4|mov|m4v|avi|mkv|webm|3gp|wmv|mpg|mpeg|mts|m2ts|vob|flv|".Contains(ext)) return "Videos";
            if ("|mp3|wav|m4a|flac|aac|ogg|opus|wma|aiff|".Contains(ext)) return "Music";
            if ("|doc|docx|xls|xlsx|ppt|pptx|pdf|odt|ods|odp|rtf|txt|csv|vsd|vsdx|epub|pub|one|".Contains(ext)) return "Documents";
            if ("|zip|7z|rar|tar|gz|bz2|xz|cab|iso|jar|apk|".Contains(ext)) return "Archives";
            if ("|pst|ost|msg|eml|mbox|".Contains(ext)) return "Mail";
            return "Other";
        }
    }
}
