using System;

namespace StorageHealthMonitor
{
    /// <summary>
    /// A place a recovery scan reads: a volume by its letter, a whole disk, a disk image file, or
    /// a partition of a disk or image from Offset on for Length bytes.
    /// </summary>
    public class ScanTarget
    {
        public char Letter;
        public int Disk = -1;
        public string Image = "";
        /// <summary>The disk the data lives on, to keep recovered files off it.</summary>
        public int? PhysicalDisk;
        public long Offset;
        /// <summary>-1 reads to the end of the disk or image.</summary>
        public long Length = -1;
        public string FileSystem = "";
        public string Title = "";

        /// <summary>A whole disk or image, which may hold a partition table rather than one file system.</summary>
        public bool WholeDevice { get { return Letter == 0 && Length < 0; } }

        /// <summary>Volumes and disks are read directly, which Windows allows only with full access.</summary>
        public bool NeedsAdmin { get { return Image.Length == 0; } }

        public SectorReader Open()
        {
            BlockSource source = Image.Length > 0 ? BlockSource.OpenFile(RescueJob.LongPath(Image))
                : Letter != 0 ? BlockSource.OpenDevice("\\\\.\\" + Letter + ":")
                : BlockSource.OpenDisk(Disk);
            long rest = source.Length - Offset;
            return new SectorReader(source, Offset, Length < 0 ? rest : Math.Min(Length, rest), true);
        }

        // Shown in the list of places to scan.
        public override string ToString() { return Title; }
    }
}
