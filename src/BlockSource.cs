using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Raw reads of a file, volume or whole disk, past Windows' cache, so a damaged sector fails
    /// as a <see cref="RescueReadException"/> with the code Windows gave instead of ending a copy.
    /// </summary>
    public class BlockSource : IBlockSource
    {
        /// <summary>The most one request reads; larger reads are made of several.</summary>
        private const int BufferSize = 1 << 20;
        private const uint MemCommitReserve = 0x3000u, MemRelease = 0x8000u, PageReadWrite = 4u;
        private const int ErrorHandleEof = 38;

        private readonly SafeFileHandle handle;
        /// <summary>
        /// Unbuffered reads need memory aligned to the sector size; VirtualAlloc gives whole pages.
        /// </summary>
        private IntPtr buffer;

        public long Length { get; private set; }
        public int SectorSize { get; private set; }

        private BlockSource(SafeFileHandle handle, long length, int sectorSize, IntPtr buffer)
        {
            this.handle = handle;
            this.buffer = buffer;
            Length = length;
            SectorSize = sectorSize;
        }

        /// <summary>A file, read front to back through Windows' cache, in 512-byte sectors.</summary>
        public static BlockSource OpenFile(string path)
        {
            return Open(path, Native.FlagSequentialScan, false);
        }

        public static BlockSource OpenDisk(int number)
        {
            return OpenDevice("\\\\.\\PhysicalDrive" + number);
        }

        /// <summary>A disk or volume by its device path, such as \\.\C:, read past the cache.</summary>
        public static BlockSource OpenDevice(string path)
        {
            return Open(path, Native.FlagNoBuffering, true);
        }

        private static BlockSource Open(string path, uint flags, bool device)
        {
            SafeFileHandle handle = Native.OpenForRead(path, flags);
            if (handle.IsInvalid) throw new RescueReadException(Marshal.GetLastWin32Error());
            long length;
            int sectorSize = 512;
            // A device has no file size: its length and sector size come from the disk driver.
            if (!(device ? Native.GetDiskSize(handle, out length, out sectorSize) : Native.GetFileSizeEx(handle, out length)))
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new RescueReadException(error);
            }
            IntPtr memory = Native.VirtualAlloc(IntPtr.Zero, (UIntPtr)BufferSize, MemCommitReserve, PageReadWrite);
            if (memory == IntPtr.Zero) { handle.Dispose(); throw new OutOfMemoryException(); }
            return new BlockSource(handle, length, sectorSize, memory);
        }

        /// <summary>
        /// Reads count bytes at offset into target and returns how many there were: fewer only at
        /// the end of the source. Offsets need not be aligned; whole sectors are read around them.
        /// </summary>
        public int Read(long offset, byte[] target, int count)
        {
            int done = 0;
            while (done < count && offset + done < Length)
            {
                long at = offset + done;
                long start = at / SectorSize * SectorSize;
                int skip = (int)(at - start);
                // Whole sectors covering the rest of the request, at most one buffer.
                long wanted = skip + Math.Min(count - done, Length - at);
                int want = (int)Math.Min(BufferSize, (wanted + SectorSize - 1) / SectorSize * SectorSize);
                NativeOverlapped place = new NativeOverlapped { OffsetLow = (int)start, OffsetHigh = (int)(start >> 32) };
                int read;
                if (!Native.ReadFile(handle, buffer, want, out read, ref place))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorHandleEof) throw new RescueReadException(error);
                    read = 0;
                }
                int got = Math.Min(read - skip, count - done);
                if (got <= 0) break;
                Marshal.Copy(IntPtr.Add(buffer, skip), target, done, got);
                done += got;
                // A short read means the source ended.
                if (read < want) break;
            }
            return done;
        }

        public void Dispose()
        {
            handle.Dispose();
            if (buffer != IntPtr.Zero) Native.VirtualFree(buffer, UIntPtr.Zero, MemRelease);
            buffer = IntPtr.Zero;
        }
    }
}
