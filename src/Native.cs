/*
 * Wraps the Win32 calls needed to inspect physical disks and volumes directly. NVMe health, error,
 * identify and self-test data are read through STORAGE_PROTOCOL_SPECIFIC_DATA queries built by
 * QueryNvme, and a self-test is started with a STORAGE_PROTOCOL_COMMAND. DisksOf maps a path to
 * disk numbers by resolving subst drives, finding the volume's device name and reading its disk
 * extents. Every request structure is built by hand as a little-endian byte array at fixed
 * offsets, so each offset must match the Windows structure layout exactly. Failures are reported
 * as null, an empty list, false or a Win32 error code rather than as exceptions, except in the
 * P/Invoke declarations themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace StorageHealthMonitor
{
    // Win32 access to disks and volumes for what WMI does not expose: the NVMe logs and the
    // device self-test through the storage pass-through, which disks a volume or path lives on,
    // a volume's dirty bit, a file's extents, and raw reads.
    public static class Native
    {
        private const uint GenericRead = 0x80000000u;
        private const uint GenericWrite = 0x40000000u;
        /// <summary>
        /// Read plus write sharing (1 | 2), so opening a disk or volume does not lock out other
        /// processes that already have it open.
        /// </summary>
        private const uint ShareReadWrite = 3u;
        private const uint OpenExisting = 3u;
        /// <summary>
        /// The NVMe queries send and receive through this one IOCTL, with the request and the
        /// answer in the same buffer.
        /// </summary>
        private const uint IoctlStorageQueryProperty = 0x2D1400u;
        private const uint IoctlStorageProtocolCommand = 0x2DD3C0u;
        private const uint IoctlVolumeGetDiskExtents = 0x560000u;
        private const uint FsctlIsVolumeDirty = 0x90078u;
        private const uint FsctlGetRetrievalPointers = 0x90073u;
        private const uint IoctlDiskGetLengthInfo = 0x7405Cu;
        private const uint IoctlDiskGetDriveGeometry = 0x70000u;
        private const uint IoctlDiskGetDriveGeometryEx = 0x700A0u;
        /// <summary>
        /// STORAGE_PROPERTY_QUERY's PropertyId and QueryType take 8 bytes, and the
        /// protocol-specific data header starts right after them.
        /// </summary>
        private const int QueryHeaderSize = 8;
        /// <summary>
        /// Size of STORAGE_PROTOCOL_SPECIFIC_DATA; the returned log begins at least this far past
        /// the header.
        /// </summary>
        private const int ProtocolDataSize = 40;
        /// <summary>
        /// ERROR_MORE_DATA, which GetExtents treats as "buffer full, ask again" rather than as a
        /// failure.
        /// </summary>
        private const int ErrorMoreData = 234;
        private const uint FileAttributeReparsePoint = 0x400u;

        public const uint FileReadAttributes = 0x80u;
        /// <summary>
        /// Adds delete sharing to read and write, so files can be opened even while another process
        /// holds them with delete access.
        /// </summary>
        public const uint ShareAll = 7u;
        public const uint FlagNoBuffering = 0x20000000u;
        public const uint FlagSequentialScan = 0x08000000u;
        public const uint FlagBackupSemantics = 0x02000000u;
        /// <summary>
        /// Passed to SetThreadPriority to move the calling thread into, and later out of,
        /// background I/O and memory priority.
        /// </summary>
        public const int ThreadBackgroundBegin = 0x10000;
        public const int ThreadBackgroundEnd = 0x20000;
        /// <summary>
        /// MSGFLT_ALLOW for ChangeWindowMessageFilterEx, letting a registered message through the
        /// message filter.
        /// </summary>
        public const int AllowMessage = 1;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF060;
        /// <summary>
        /// CancelSynchronousIo needs a thread handle opened with this access right.
        /// </summary>
        public const uint THREAD_TERMINATE = 0x0001u;
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ACCESS_DENIED = 5;
        // NVMe Device Self-test codes (CDW10): short, extended, and abort the running test.
        public const int DST_SHORT = 0x1;
        public const int DST_EXTENDED = 0x2;
        public const int DST_ABORT = 0xF;

        /// <summary>
        /// HWND_BROADCAST, so PostMessage sends to every top-level window.
        /// </summary>
        public static readonly IntPtr Broadcast = new IntPtr(0xFFFF);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize, byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string device, StringBuilder target, int length);

        /// <summary>
        /// The overlapped structure passed by reference carries the file offset, so a read can
        /// start at any position on a synchronous handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle file, IntPtr buffer, int count, out int read, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(SafeFileHandle file, out long size);

        /// <summary>
        /// VirtualAlloc returns page-aligned memory, which satisfies the sector alignment that
        /// FILE_FLAG_NO_BUFFERING reads require.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint type, uint protect);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualFree(IntPtr address, UIntPtr size, uint type);

        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(IntPtr window);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenThread(uint access, bool inherit, int threadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CancelSynchronousIo(IntPtr thread);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetThreadPriority(IntPtr thread, int priority);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string path, StringBuilder volumePath, int length);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFile(string name, out FindData data);

        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr window, int message, int action, IntPtr filterStatus);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Matches WIN32_FIND_DATAW: each FILETIME is split into two uints, Reserved0 carries the
        /// reparse tag when the reparse attribute is set, and the name fields use their fixed sizes
        /// of 260 and 14 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FindData
        {
            public uint Attributes;
            public uint Created1;
            public uint Created2;
            public uint Accessed1;
            public uint Accessed2;
            public uint Written1;
            public uint Written2;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Reserved0;
            public uint Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string ShortName;
        }

        // A STORAGE_PROPERTY_QUERY for protocol-specific NVMe data; the answer follows the
        // STORAGE_PROTOCOL_SPECIFIC_DATA header in the same buffer.
        private static byte[] QueryNvme(int disk, int dataType, int requestValue, int length)
        {
            // Access 0 is enough for a property query and avoids asking for read rights on the
            // physical drive.
            using (SafeFileHandle device = CreateFile("\\\\.\\PhysicalDrive" + disk, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (device.IsInvalid) return null;

                // Layout: 8-byte query header, then the 40-byte protocol header at offset 8
                // (ProtocolType 8, DataType 12, RequestValue 16, data offset 24, data length 28),
                // then room for the answer. The data offset is counted from the start of the
                // protocol header, not from the buffer.
                byte[] buffer = new byte[QueryHeaderSize + ProtocolDataSize + length];
                BitConverter.GetBytes(50).CopyTo(buffer, 0);              // StorageDeviceProtocolSpecificProperty
                BitConverter.GetBytes(0).CopyTo(buffer, 4);               // PropertyStandardQuery
                BitConverter.GetBytes(3).CopyTo(buffer, 8);               // ProtocolTypeNvme
                BitConverter.GetBytes(dataType).CopyTo(buffer, 12);
                BitConverter.GetBytes(requestValue).CopyTo(buffer, 16);
                BitConverter.GetBytes(ProtocolDataSize).CopyTo(buffer, 24); // data offset
                BitConverter.GetBytes(length).CopyTo(buffer, 28);           // data length

                int returned;
                if (!DeviceIoControl(device, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out returned, IntPtr.Zero))
                    return null;

                // The driver rewrites the offset and length fields. The answer is accepted only if
                // it starts past the protocol header, is at least as long as asked, and fits the
                // buffer; for example, with length 512 the buffer is 560, so an offset of 40 ends
                // exactly at 8 + 40 + 512 = 560.
                int offset = BitConverter.ToInt32(buffer, 24);
                int size = BitConverter.ToInt32(buffer, 28);
                if (offset < ProtocolDataSize || size < length || QueryHeaderSize + offset + length > buffer.Length)
                    return null;

                byte[] data = new byte[length];
                Array.Copy(buffer, QueryHeaderSize + offset, data, 0, length);
                return data;
            }
        }

        public static byte[] GetNvmeHealthLog(int disk)
        {
            return QueryNvme(disk, 2, 2, 512);
        }

        public static byte[] GetNvmeErrorLog(int disk, int entries)
        {
            // Entries are 64 bytes each and the count is clamped to 1..256: asking for 0 reads 64
            // bytes, and asking for 1000 reads 256 * 64 = 16384 bytes.
            return QueryNvme(disk, 2, 1, 64 * Math.Max(1, Math.Min(entries, 256)));
        }

        public static byte[] GetNvmeIdentifyController(int disk)
        {
            return QueryNvme(disk, 1, 1, 4096);
        }

        public static byte[] GetNvmeSelfTestLog(int disk)
        {
            // Fixed 564-byte request; QueryNvme returns null if the driver reports less.
            return QueryNvme(disk, 2, 6, 564);
        }

        // Sends the NVMe Device Self-test admin command. Returns 0 on success, a Win32 error when
        // the call itself failed, or the driver's return status with the customer bit set.
        public static int NvmeSelfTest(int disk, int code, out int nvmeStatus)
        {
            // nvmeStatus stays 0 when the drive cannot be opened, because no command was sent.
            nvmeStatus = 0;
            // Unlike the queries, this opens the drive for read and write because it issues a
            // command rather than a property read.
            using (SafeFileHandle device = CreateFile("\\\\.\\PhysicalDrive" + disk, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (device.IsInvalid) return Marshal.GetLastWin32Error();

                // STORAGE_PROTOCOL_COMMAND with a 64-byte command and 64 bytes of error info
                byte[] buffer = new byte[208];
                // The 80-byte header is followed by the 64-byte command at 80 and the 64-byte
                // error info at 144, so 80 + 64 + 64 = 208 bytes. Command dword N sits at 80 + 4 *
                // N, which is why the namespace (dword 1) is at 84 and CDW10 is at 120.
                BitConverter.GetBytes(1).CopyTo(buffer, 0);               // version
                BitConverter.GetBytes(84).CopyTo(buffer, 4);              // structure length
                BitConverter.GetBytes(3).CopyTo(buffer, 8);               // ProtocolTypeNvme
                BitConverter.GetBytes(0x80000000u).CopyTo(buffer, 12);    // adapter request
                BitConverter.GetBytes(64).CopyTo(buffer, 24);             // command length
                BitConverter.GetBytes(64).CopyTo(buffer, 28);             // error info length
                BitConverter.GetBytes(60).CopyTo(buffer, 40);             // timeout in seconds
                BitConverter.GetBytes(144).CopyTo(buffer, 44);            // error info offset
                BitConverter.GetBytes(1).CopyTo(buffer, 56);              // admin command
                buffer[80] = 0x14;                                        // Device Self-test opcode
                BitConverter.GetBytes(uint.MaxValue).CopyTo(buffer, 84);  // all namespaces
                BitConverter.GetBytes(code).CopyTo(buffer, 120);          // CDW10: the test to run

                int returned;
                bool ok = DeviceIoControl(device, IoctlStorageProtocolCommand, buffer, buffer.Length, buffer, buffer.Length, out returned, IntPtr.Zero);
                // The Win32 error is read immediately, before any other call can overwrite the
                // thread's last-error value.
                int error = ok ? 0 : Marshal.GetLastWin32Error();
                // ReturnStatus at 16 and ErrorCode at 20 are read even when the call failed, so
                // nvmeStatus can still carry what the driver wrote.
                uint status = BitConverter.ToUInt32(buffer, 16);
                nvmeStatus = (int)BitConverter.ToUInt32(buffer, 20);
                if (!ok) return error;
                // A return status of 1 counts as success. Any other status is returned with bit 29
                // set so it cannot be confused with a Win32 error; for example, status 2 becomes
                // 0x20000002.
                return status == 1u ? 0 : (int)(0x20000000u | status);
            }
        }

        public static List<long[]> GetVolumeDiskExtents(char letter)
        {
            // Builds the device name, for example 'D' gives \\.\D:, which opens the volume rather
            // than its root folder.
            return GetVolumeDiskExtents("\\\\.\\" + letter + ":");
        }

        // The disk numbers the volume holding a path spans, or null when that cannot be found.
        public static HashSet<int> DisksOf(string path)
        {
            // Any exception from path handling or interop yields null, the same as every other
            // failure here.
            try
            {
                StringBuilder mount = new StringBuilder(1024);
                // Subst drives are resolved first, because GetVolumePathName would otherwise stop
                // at the substituted letter.
                if (!GetVolumePathName(ResolveSubst(Path.GetFullPath(path)), mount, mount.Capacity)) return null;

                StringBuilder volume = new StringBuilder(128);
                string device;
                // The trailing backslash is stripped from the \\?\Volume{...}\ name so CreateFile
                // opens the volume device instead of its root directory. If no volume name is
                // available, a drive-letter mount point falls back to the \\.\X: form.
                if (GetVolumeNameForVolumeMountPoint(mount.ToString(), volume, volume.Capacity))
                    device = volume.ToString().TrimEnd('\\');
                else if (mount.Length >= 2 && mount[1] == ':')
                    device = "\\\\.\\" + mount.ToString().Substring(0, 2);
                else
                    return null;

                List<long[]> extents = GetVolumeDiskExtents(device);
                // No extents is reported as null rather than as an empty set, so callers see
                // "unknown" instead of "on no disk".
                if (extents.Count == 0) return null;

                HashSet<int> disks = new HashSet<int>();
                // A volume spanning several extents on one disk gives that disk number once,
                // because the set drops duplicates.
                foreach (long[] extent in extents) disks.Add((int)extent[0]);
                return disks;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Follows drive letters made with subst to the path they stand for.
        private static string ResolveSubst(string full)
        {
            // Up to 8 hops follow a subst drive that maps to another subst drive, and the limit
            // stops a loop between letters. Only paths that start with a drive letter are
            // examined.
            for (int depth = 0; depth < 8 && full.Length >= 2 && full[1] == ':'; depth++)
            {
                StringBuilder target = new StringBuilder(1024);
                if (QueryDosDevice(full.Substring(0, 2), target, target.Capacity) == 0) break;

                string mapped = target.ToString();
                // A subst target reads like \??\C:\dir. Ordinary drives map to a device path
                // without the \??\ prefix, which ends the loop.
                if (!mapped.StartsWith("\\??\\") || mapped.Length < 6 || mapped[5] != ':') break;

                // Example: S:\a\b with S: mapped to \??\C:\work\ becomes C:\work\a\b. A bare S:
                // becomes C:\work\.
                full = mapped.Substring(4).TrimEnd('\\') + (full.Length > 2 ? full.Substring(2) : "\\");
            }
            return full;
        }

        // Each extent as { disk number, starting offset, length }.
        private static List<long[]> GetVolumeDiskExtents(string device)
        {
            List<long[]> extents = new List<long[]>();
            // Access 0 is enough to ask for the extents; a volume that cannot be opened gives an
            // empty list.
            using (SafeFileHandle volume = CreateFile(device, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (volume.IsInvalid) return extents;

                // VOLUME_DISK_EXTENTS is a 4-byte count and padding, then 24-byte DISK_EXTENTs
                // (disk number, 4 bytes of padding, 8-byte start, 8-byte length). This buffer
                // holds up to 32 of them.
                byte[] buffer = new byte[8 + 32 * 24];
                int returned;
                if (!DeviceIoControl(volume, IoctlVolumeGetDiskExtents, null, 0, buffer, buffer.Length, out returned, IntPtr.Zero))
                    return extents;

                int count = BitConverter.ToInt32(buffer, 0);
                // The loop stops at the reported count or at the last complete extent within the
                // bytes actually returned, whichever comes first.
                for (int i = 0; i < count && 8 + 24 * i + 24 <= returned; i++)
                {
                    extents.Add(new long[]
                    {
                        BitConverter.ToInt32(buffer, 8 + 24 * i),
                        BitConverter.ToInt64(buffer, 16 + 24 * i),
                        BitConverter.ToInt64(buffer, 24 + 24 * i)
                    });
                }
            }
            return extents;
        }

        public static bool? IsVolumeDirty(char letter)
        {
            // Null means the state is unknown: the volume could not be opened or the query failed.
            using (SafeFileHandle volume = CreateFile("\\\\.\\" + letter + ":", GenericRead, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (volume.IsInvalid) return null;

                byte[] buffer = new byte[4];
                int returned;
                if (!DeviceIoControl(volume, FsctlIsVolumeDirty, null, 0, buffer, buffer.Length, out returned, IntPtr.Zero))
                    return null;

                // Only bit 0 of the returned flags is tested; any other bits are ignored.
                return (BitConverter.ToUInt32(buffer, 0) & 1u) != 0;
            }
        }

        public static SafeFileHandle OpenForRead(string path, uint flags)
        {
            return CreateFile(path, GenericRead, ShareAll, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
        }

        public static SafeFileHandle OpenAttributes(string path)
        {
            // Asks only for attribute access, and backup semantics lets the same call open
            // directories as well as files.
            return CreateFile(path, FileReadAttributes, ShareAll, IntPtr.Zero, OpenExisting, FlagBackupSemantics, IntPtr.Zero);
        }

        public static bool GetDiskSize(SafeFileHandle disk, out long length, out int sectorSize)
        {
            // The defaults are what the caller gets on failure: length 0, and 512 when only the
            // sector size cannot be read.
            length = 0;
            sectorSize = 512;

            byte[] size = new byte[8];
            int returned;
            if (!DeviceIoControl(disk, IoctlDiskGetLengthInfo, null, 0, size, size.Length, out returned, IntPtr.Zero))
                return false;
            length = BitConverter.ToInt64(size, 0);

            // DISK_GEOMETRY_EX begins with a DISK_GEOMETRY, so BytesPerSector is at offset 20 in
            // both replies. The older IOCTL is tried only when the extended one fails.
            byte[] geometry = new byte[256];
            if (DeviceIoControl(disk, IoctlDiskGetDriveGeometryEx, null, 0, geometry, geometry.Length, out returned, IntPtr.Zero)
                || DeviceIoControl(disk, IoctlDiskGetDriveGeometry, null, 0, geometry, geometry.Length, out returned, IntPtr.Zero))
            {
                // Values below 512 are raised to 512. A failed geometry query still returns true,
                // because the length was already read.
                if (returned >= 24) sectorSize = Math.Max(512, BitConverter.ToInt32(geometry, 20));
            }
            return true;
        }

        // A file's extents as { virtual cluster, logical cluster, cluster count }.
        public static List<long[]> GetExtents(SafeFileHandle file)
        {
            List<long[]> extents = new List<long[]>();
            byte[] input = new byte[8];
            // Room for RETRIEVAL_POINTERS_BUFFER's 16-byte header (count and padding, starting
            // VCN) plus 128 extents of 16 bytes (NextVcn, Lcn).
            byte[] output = new byte[16 + 128 * 16];
            long startVcn = 0;

            while (true)
            {
                BitConverter.GetBytes(startVcn).CopyTo(input, 0);
                int returned;
                bool ok = DeviceIoControl(file, FsctlGetRetrievalPointers, input, input.Length, output, output.Length, out returned, IntPtr.Zero);
                int error = ok ? 0 : Marshal.GetLastWin32Error();
                // ERROR_MORE_DATA means the buffer filled up and the loop should ask again. Any
                // other error ends the loop and returns what was gathered so far, which may be
                // nothing.
                if (!ok && error != ErrorMoreData) break;

                int count = BitConverter.ToInt32(output, 0);
                long vcn = BitConverter.ToInt64(output, 8);
                for (int i = 0; i < count; i++)
                {
                    long nextVcn = BitConverter.ToInt64(output, 16 + 16 * i);
                    long lcn = BitConverter.ToInt64(output, 24 + 16 * i);
                    // Each extent runs from the previous NextVcn to its own. For example, with
                    // StartingVcn 0 and entries (10, 500) and (25, 900), the results are {0, 500,
                    // 10} and {10, 900, 15}.
                    extents.Add(new long[] { vcn, lcn, nextVcn - vcn });
                    vcn = nextVcn;
                }
                // A successful call means the list is complete. An empty batch also stops the loop
                // so it cannot repeat the same request forever; otherwise the next request starts
                // where this batch ended.
                if (ok || count == 0) break;
                startVcn = vcn;
            }
            return extents;
        }

        public static uint GetReparseTag(string path)
        {
            FindData data;
            // Trailing backslashes are removed so the search names the entry itself.
            IntPtr find = FindFirstFile(path.TrimEnd('\\'), out data);
            // INVALID_HANDLE_VALUE (-1) means nothing was found, which is reported as tag 0, the
            // same as a plain file.
            if (find == new IntPtr(-1)) return 0;
            FindClose(find);
            if ((data.Attributes & FileAttributeReparsePoint) == 0) return 0;
            // Reserved0 holds the reparse tag only when the reparse-point attribute is set, which
            // the line above checks.
            return data.Reserved0;
        }
    }
}
