using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StorageHealthMonitor
{
    /// <summary>Finds the partitions of a whole disk or image, from its tables or by their boot sectors.</summary>
    public static class Partitions
    {
        /// <summary>
        /// The partitions the MBR or GPT table lists, with their file systems. A disk with no table
        /// that starts with a boot sector is one volume.
        /// </summary>
        public static List<ScanTarget> FromTable(SectorReader disk, ScanTarget target)
        {
            List<ScanTarget> found = new List<ScanTarget>();
            byte[] bootRecord = new byte[512];
            disk.Read(0, bootRecord, 0, 512);
            if (FileSystemOf(bootRecord).Length > 0) { found.Add(Make(disk, target, "Volume", 0, disk.Length)); return found; }
            if (bootRecord[510] != 0x55 || bootRecord[511] != 0xAA) return found;
            for (int i = 0; i < 4; i++)
            {
                // A protective entry of type EE stands for the whole disk: the real table is the GPT.
                if (bootRecord[446 + 16 * i + 4] == 0xEE) { Gpt(disk, target, found); return found; }
            }
            // Logical partitions sit in a chain of boot records inside the extended partition; the
            // start of each one is counted from its own record, the link to the next from the
            // extended partition.
            long at = 0, extended = 0;
            for (int guard = 0; guard < 128; guard++)
            {
                long next = -1;
                for (int i = 0; i < 4; i++)
                {
                    int e = 446 + 16 * i;
                    byte type = bootRecord[e + 4];
                    long start = BitConverter.ToUInt32(bootRecord, e + 8), count = BitConverter.ToUInt32(bootRecord, e + 12);
                    if (type == 0 || count == 0) continue;
                    if (type == 0x05 || type == 0x0F || type == 0x85) next = at == 0 ? start : extended + start;
                    else found.Add(Make(disk, target, "Partition " + (found.Count + 1), (at + start) * 512, count * 512));
                }
                if (next < 0) break;
                if (extended == 0) extended = next;
                at = next;
                disk.Read(at * 512, bootRecord, 0, 512);
                if (bootRecord[510] != 0x55 || bootRecord[511] != 0xAA) break;
            }
            return found;
        }

        private static void Gpt(SectorReader disk, ScanTarget target, List<ScanTarget> found)
        {
            byte[] h = new byte[512];
            // The header is in the second sector, which is at 512 or, on 4K-sector disks, 4096.
            foreach (int sector in new[] { 512, 4096 })
            {
                disk.Read(sector, h, 0, 512);
                if (Encoding.ASCII.GetString(h, 0, 8) != "EFI PART") continue;
                long table = BitConverter.ToInt64(h, 72) * sector;
                int count = (int)Math.Min(BitConverter.ToUInt32(h, 80), 256u), size = (int)BitConverter.ToUInt32(h, 84);
                if (size < 128 || size > 4096) return;
                byte[] entries = new byte[count * size];
                disk.Read(table, entries, 0, entries.Length);
                for (int i = 0; i < count; i++)
                {
                    int e = i * size;
                    // An all-zero type marks an unused entry.
                    if (BitConverter.ToInt64(entries, e) == 0 && BitConverter.ToInt64(entries, e + 8) == 0) continue;
                    long first = BitConverter.ToInt64(entries, e + 32), last = BitConverter.ToInt64(entries, e + 40);
                    found.Add(Make(disk, target, "Partition " + (found.Count + 1), first * sector, (last - first + 1) * sector));
                }
                return;
            }
        }

        /// <summary>
        /// Looks at the start of every sector for a boot sector, the way recovery tools find
        /// partitions whose table entry is gone.
        /// </summary>
        public static List<ScanTarget> Search(SectorReader disk, ScanTarget target, Func<bool> cancelled, Action<long, long> progress)
        {
            List<ScanTarget> found = new List<ScanTarget>();
            byte[] block = new byte[4 * 1024 * 1024];
            byte[] boot = new byte[512];
            for (long start = 0; start < disk.Length && !cancelled(); )
            {
                int n = (int)Math.Min(block.Length, disk.Length - start);
                disk.Read(start, block, 0, n);
                long next = start + n;
                for (int i = 0; i + 512 <= n; i += 512)
                {
                    Buffer.BlockCopy(block, i, boot, 0, 512);
                    string fs = FileSystemOf(boot);
                    if (fs.Length == 0) continue;
                    long at = start + i, length = SizeOf(boot, fs);
                    // Fields that give no size are not a boot sector; a size that isn't told runs
                    // to the end of the disk.
                    if (length == 0) continue;
                    found.Add(Make(disk, target, "Found", at, length > 0 ? length : disk.Length - at));
                    // The search goes on after the volume, so its backup boot sector isn't found too.
                    long end = at + length;
                    if (length < 0 || end > disk.Length) continue;
                    if (end >= next) { next = end; break; }
                    i = (int)(end - start) - 512;
                }
                if (progress != null) progress(Math.Min(next, disk.Length), disk.Length);
                start = next;
            }
            return found;
        }

        /// <summary>The file system a boot sector belongs to, or "" when it isn't one.</summary>
        public static string FileSystemOf(byte[] boot)
        {
            string oem = Encoding.ASCII.GetString(boot, 3, 8);
            if (oem == "NTFS    ") return "NTFS";
            if (oem == "-FVE-FS-") return "BitLocker";
            if (oem == "EXFAT   ") return "exFAT";
            if (boot[510] != 0x55 || boot[511] != 0xAA) return "";
            if (Encoding.ASCII.GetString(boot, 82, 5) == "FAT32") return "FAT32";
            if (Encoding.ASCII.GetString(boot, 54, 3) == "FAT") return "FAT";
            return "";
        }

        // The volume's size in bytes from its boot sector: -1 when it doesn't say, 0 when its fields make no sense.
        private static long SizeOf(byte[] b, string fs)
        {
            if (fs == "BitLocker") return -1;
            if (fs == "exFAT") return b[108] >= 9 && b[108] <= 12 ? Math.Max(0, BitConverter.ToInt64(b, 72)) << b[108] : 0;
            int bytes = BitConverter.ToUInt16(b, 11);
            if (bytes != 512 && bytes != 1024 && bytes != 2048 && bytes != 4096) return 0;
            // NTFS leaves its last sector, the backup boot sector, out of the count.
            if (fs == "NTFS") { long n = BitConverter.ToInt64(b, 40); return n > 0 && n < (1L << 48) ? (n + 1) * bytes : 0; }
            long sectors = BitConverter.ToUInt16(b, 19);
            return (sectors > 0 ? sectors : BitConverter.ToUInt32(b, 32)) * bytes;
        }

        private static ScanTarget Make(SectorReader disk, ScanTarget target, string what, long offset, long length)
        {
            byte[] boot = new byte[512];
            disk.Read(offset, boot, 0, 512);
            string fs = FileSystemOf(boot);
            return new ScanTarget
            {
                Disk = target.Disk, Image = target.Image, PhysicalDisk = target.PhysicalDisk, Offset = offset, Length = length, FileSystem = fs,
                Title = string.Format(CultureInfo.CurrentCulture, "{0} at sector {1:N0}: {2}, {3}  -  {4}", what, offset / 512, fs.Length > 0 ? fs : "RAW", Fmt.Capacity(length), target.Title)
            };
        }
    }
}
