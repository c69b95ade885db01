using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StorageHealthMonitor {
  // The Recycle Bin keeps the original path of every deleted file in its
  // $I files, so recovered files can be put back where they belonged.
  public static class RecycleBin {
    public static List<FoundFile> List(char letter) {
      List<FoundFile> found = new List<FoundFile>();
      string root = letter + ":\\$Recycle.Bin";
      if (!Directory.Exists(root)) return found;
      string[] users;
      try { users = Directory.GetDirectories(root); } catch (Exception) { return found; }
      foreach (string user in users) {
        string[] index;
        try { index = Directory.GetFiles(user, "$I*"); } catch (Exception) { continue; }
        foreach (string file in index) {
          try {
            byte[] b = File.ReadAllBytes(file);
            if (b.Length < 24) continue;
            long version = BitConverter.ToInt64(b, 0);
            long size = BitConverter.ToInt64(b, 8);
            long deleted = BitConverter.ToInt64(b, 16);
            string path;
            // Version 2 stores a 4-byte character count at offset 24 with the path after it. Other
            // versions use a fixed field of up to 520 bytes, cut at the first null.
            if (version == 2 && b.Length >= 28) {
              int chars = BitConverter.ToInt32(b, 24);
              path = Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28)).TrimEnd('\0');
            } else path = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).Split('\0')[0];
            // The content file has the same name with $R in place of the leading $I.
            string content = Path.Combine(user, "$R" + Path.GetFileName(file).Substring(2));
            bool present = File.Exists(content) || Directory.Exists(content);
            if (!present || path.Length < 3) continue;
            string folder = Path.GetDirectoryName(path) ?? "";
            // Drops the drive colon so the path nests under the Recycle Bin folder, so C:\Users\x
            // becomes C\Users\x.
            if (folder.Length >= 2 && folder[1] == ':') folder = folder.Substring(0, 1) + folder.Substring(2);
            found.Add(new FoundFile {
              Name = Path.GetFileName(path),
              Folder = "Recycle Bin\\" + folder.TrimStart('\\'),
              Size = size,
              IsDeleted = true,
              Chance = 3,
              Deleted = deleted <= 0 ? (DateTime?)null : DateTime.FromFileTimeUtc(deleted).ToLocalTime(),
              Kind = FoundFile.KindOf(path),
              State = "In the Recycle Bin" + (Directory.Exists(content) ? " (folder)" : ""),
              SavePath = content
            });
          } catch (Exception) { }
        }
      }
      return found;
    }
  }
}
