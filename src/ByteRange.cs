using System;
using System.Collections.Generic;

namespace StorageHealthMonitor
{
    /// <summary>A run of allocated bytes within a volume.</summary>
    public class ByteRange
    {
        public long Offset;
        public long Length;
        public ByteRange(long offset, long length) { Offset = offset; Length = length; }
        public long End { get { return Offset + Length; } }

        /// <summary>Adds a run, gluing it to the previous one when the two are
        /// contiguous.</summary>
        public static void Append(List<ByteRange> list, long offset, long length)
        {
            ByteRange last = list.Count > 0 ? list[list.Count - 1] : null;
            // A run starting exactly where the last one ends is merged: (0,4096) followed by
            // (4096,4096) becomes (0,8192). Only the last entry is checked, so runs must be added
            // in order.
            if (last != null && last.End == offset) { last.Length += length; return; }
            list.Add(new ByteRange(offset, length));
        }
    }

    /// <summary>A read that failed, by the code Windows reports for it.</summary>
    public class RescueReadException : Exception
    {
        public readonly int Code;
        public RescueReadException(int code) : base(new System.ComponentModel.Win32Exception(code).Message)
        { Code = code; }

        /// <summary>True when the unreadable part is the drive's surface - CRC,
        /// I/O, seek, sector and media errors. Everything else (a file that can't
        /// be grabbed, an access error, a disk that has gone away) is not damage
        /// to what was read.</summary>
        public bool IsDamage
        {
            get
            {
                switch (Code)
                {
                    // These codes mean the medium could not be read. The cases fall through to the
                    // same return.
                    case 23: case 25: case 27: case 30: case 31: case 121:
                        // 23 CRC, 25 seek, 27 sector not found, 30 read fault,
                        // 31 general failure, 121 timeout
                    case 483: case 1117: case 1392: case 1393:  // hardware, I/O device, file corrupt, disk corrupt
                        return true;
                }
                return false;
            }
        }

        /// <summary>The drive itself going away, for example unplugged. Not damage
        /// to what was read.</summary>
        public bool IsDeviceGone
        {
            get
            {
                // A device that has gone away is reported apart from damage, so a removed drive is
                // not counted as bad areas.
                return Code == 21   // device not ready
                    || Code == 55   // device no longer available
                    || Code == 433  // device does not exist
                    || Code == 1167 // device not connected
                    || Code == 1006; // volume altered, open file no longer valid
            }
        }
    }
}
