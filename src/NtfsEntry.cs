using System;
using System.Collections.Generic;
using System.Linq;

namespace StorageHealthMonitor
{
    /// <summary>One file record of an NTFS volume, as <see cref="NtfsVolume"/> reads it.</summary>
    public class NtfsEntry
    {
        public long Record;
        public int Sequence;
        /// <summary>For an extension record, the sequence number its base record had.</summary>
        public int BaseSequence;
        public bool InUse, IsDirectory;
        public string Name = "";
        /// <summary>3 for a Win32 name, 2 for a POSIX one, 1 for a short DOS name.</summary>
        public int NameRank;
        public long Parent;
        public int ParentSequence;
        public DateTime? Created, Modified;
        public long Size;
        public bool HasData;
        /// <summary>The data when it is kept inside the record itself.</summary>
        public byte[] Resident;
        /// <summary>Where the data lies: { first cluster of the file, cluster on the volume or -1 when sparse, cluster count }.</summary>
        public List<long[]> Runs;
        public bool Compressed, Encrypted;
        public int CompressionUnit;
        public uint ReparseTag;

        /// <summary>Compressed by Windows' CompactOS: the data is in a stream of its own, not the file's.</summary>
        public bool WindowsCompressed { get { return ReparseTag == 0x80000017u; } }

        /// <summary>A cloud file whose data was never downloaded: only sparse runs, nothing stored.</summary>
        public bool OnlineOnly
        {
            get { return (ReparseTag & 0xFFFF0FFFu) == 0x9000001Au && Size > 0 && Resident == null && (Runs == null || Runs.All(r => r[1] < 0)); }
        }
    }
}
