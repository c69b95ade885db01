using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using StorageHealthMonitor;
using Xunit;

// A recovery scan of a disk image finds and saves deleted and lost files. The scans run the
// way the rescue window runs them (RescueFormViews.cs: a ScanTarget for the image, a ScanSession, each
// step on the RecoveryTask's own thread), reading the image through BlockSource and the kernel32
// stand-in.
public class RecoveryTests
{
    public RecoveryTests() { TestEnv.Init(); }

    [Fact]
    public void QuickScanOfAnImageFindsAndSavesADeletedNtfsFile()
    {
        string dir = TestEnv.Folder("ntfs");
        byte[] content = new byte[150000];
        new Random(3).NextBytes(content);
        string file = Path.Combine(dir, "report.bin"), volume = Path.Combine(dir, "volume");
        File.WriteAllBytes(file, content);
        Run("bash", Path.Combine(TestEnv.Repo, "tests", "StorageHealthMonitor.Tests", "make-ntfs-volume.sh"), volume, file);
        // An MBR disk with the volume as its one partition, at sector 2048.
        byte[] ntfs = File.ReadAllBytes(volume), disk = new byte[2048 * 512 + ntfs.Length];
        Entry(disk, 0, 0, 0x07, 2048, ntfs.Length / 512);
        Buffer.BlockCopy(ntfs, 0, disk, 2048 * 512, ntfs.Length);
        string image = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(image, disk);

        var session = new ScanSession { Target = new ScanTarget { Image = image, Title = "Image  -  disk.img" } };
        RecoveryTask scan = Run(t => Recovery.QuickScan(t, session, false));
        Assert.Equal(2048L * 512, session.Target.Offset);
        FoundFile found = scan.Found.Single(f => f.Name == "report.bin");
        Assert.True(found.IsDeleted);
        Assert.Equal("Docs", found.Folder);
        Assert.Equal(3, found.Chance);
        Assert.Contains(scan.Found, f => f.Name == "keep.txt" && !f.IsDeleted);

        string destination = TestEnv.Folder("recovered");
        RecoveryTask recover = Run(t => Recovery.Recover(t, new List<FoundFile> { found }, destination));
        session.Dispose();
        Assert.Equal(1, recover.Recovered);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(destination, "Docs", "report.bin")));
    }

    [Fact]
    public void DeepScanOfARawImageCarvesAndSavesAJpeg()
    {
        byte[] jpeg;
        var random = new Random(7);
        using (var bitmap = new Bitmap(96, 96))
        using (var stream = new MemoryStream())
        {
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                    bitmap.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            bitmap.Save(stream, ImageFormat.Jpeg);
            jpeg = stream.ToArray();
        }
        // Raw sectors with no file system, the photo at sector 3001.
        byte[] raw = new byte[4 << 20];
        Buffer.BlockCopy(jpeg, 0, raw, 3001 * 512, jpeg.Length);
        string image = Path.Combine(TestEnv.Folder("raw"), "raw.img");
        File.WriteAllBytes(image, raw);

        var session = new ScanSession { Target = new ScanTarget { Image = image, Title = "Image  -  raw.img" } };
        RecoveryTask scan = Run(t => Recovery.DeepScan(t, session, false));
        FoundFile found = scan.Found.Single();
        Assert.Equal("File 0000003001.jpg", found.Name);
        Assert.Equal("Photos", found.Kind);

        string destination = TestEnv.Folder("carved");
        RecoveryTask recover = Run(t => Recovery.Recover(t, new List<FoundFile> { found }, destination));
        session.Dispose();
        Assert.Equal(1, recover.Recovered);
        Assert.Equal(jpeg, File.ReadAllBytes(Path.Combine(destination, "Found by deep scan", "Photos", found.Name)));
    }

    [Fact]
    public void PartitionsComeFromTheMbrChainOrTheGptAndFileSystemsFromTheirBootSectors()
    {
        var target = new ScanTarget { Image = "disk.img", Title = "disk" };
        // MBR: an NTFS partition and an extended one holding three logical partitions. A logical
        // partition starts from its own boot record; the link to the next record counts from the
        // start of the extended partition.
        byte[] mbr = new byte[16384 * 512];
        Entry(mbr, 0, 0, 0x07, 2048, 2048);
        Entry(mbr, 0, 1, 0x05, 8192, 8192);
        Entry(mbr, 8192, 0, 0x0C, 64, 1000);
        Entry(mbr, 8192, 1, 0x05, 4096, 4096);
        Entry(mbr, 12288, 0, 0x07, 64, 1000);
        Entry(mbr, 12288, 1, 0x05, 6144, 2048);
        Entry(mbr, 14336, 0, 0x07, 64, 1000);
        Boot(mbr, 2048, 3, "NTFS    ", false);
        Boot(mbr, 8256, 82, "FAT32", true);
        List<ScanTarget> found = Partitions.FromTable(Reader(new Source(mbr)), target);
        Assert.Equal(new long[] { 2048 * 512, 8256 * 512, 12352 * 512, 14400 * 512 }, found.Select(p => p.Offset));
        Assert.Equal(new long[] { 2048 * 512, 1000 * 512, 1000 * 512, 1000 * 512 }, found.Select(p => p.Length));
        Assert.Equal(new[] { "NTFS", "FAT32", "", "" }, found.Select(p => p.FileSystem));
        Assert.All(found, p => Assert.Equal("disk.img", p.Image));

        // GPT behind a protective MBR: entries with an all-zero type are unused.
        byte[] gpt = new byte[16384 * 512];
        Entry(gpt, 0, 0, 0xEE, 1, 16383);
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(gpt, 512);
        BitConverter.GetBytes(2L).CopyTo(gpt, 512 + 72);
        BitConverter.GetBytes(4).CopyTo(gpt, 512 + 80);
        BitConverter.GetBytes(128).CopyTo(gpt, 512 + 84);
        foreach (int i in new[] { 0, 2 })
        {
            gpt[1024 + 128 * i] = 0xA2;
            BitConverter.GetBytes(2048L + 2048 * i).CopyTo(gpt, 1024 + 128 * i + 32);
            BitConverter.GetBytes(4095L + 2048 * i).CopyTo(gpt, 1024 + 128 * i + 40);
        }
        Boot(gpt, 6144, 3, "EXFAT   ", false);
        found = Partitions.FromTable(Reader(new Source(gpt)), target);
        Assert.Equal(new long[] { 2048 * 512, 6144 * 512 }, found.Select(p => p.Offset));
        Assert.Equal(new long[] { 2048 * 512, 2048 * 512 }, found.Select(p => p.Length));
        Assert.Equal(new[] { "", "exFAT" }, found.Select(p => p.FileSystem));

        // A boot sector at the start is one volume; no signature, no table.
        Boot(mbr, 0, 3, "-FVE-FS-", false);
        found = Partitions.FromTable(Reader(new Source(mbr)), target);
        Assert.Equal("BitLocker", found.Single().FileSystem);
        Assert.Equal((long)mbr.Length, found.Single().Length);
        Assert.Empty(Partitions.FromTable(Reader(new Source(new byte[4096])), target));

        // FAT names count only with the boot signature.
        byte[] fat = new byte[512];
        Encoding.ASCII.GetBytes("FAT16").CopyTo(fat, 54);
        Assert.Equal("", Partitions.FileSystemOf(fat));
        fat[510] = 0x55; fat[511] = 0xAA;
        Assert.Equal("FAT", Partitions.FileSystemOf(fat));
    }

    [Fact]
    public void SectorReaderLosesOnlyTheBadSectorsAndThrowsWhatIsNotDamage()
    {
        byte[] data = new byte[64 * 512];
        new Random(5).NextBytes(data);
        var source = new Source(data) { Failing = { [10] = int.MaxValue, [11] = int.MaxValue, [40] = int.MaxValue } };
        var reader = new SectorReader(source, 512, data.Length - 512, false);
        // From the middle of a sector, across bad sectors 10 and 11 of the source (9 and 10 here).
        byte[] buffer = new byte[30 * 512];
        reader.Read(100, buffer, 0, buffer.Length);
        for (int i = 0; i < buffer.Length; i++)
        {
            long at = 612 + i;
            Assert.Equal(at / 512 == 10 || at / 512 == 11 ? (byte)0 : data[at], buffer[i]);
        }
        Assert.Equal(1024L, reader.Unreadable);
        // A slice reads the same source from its own start and counts its own losses.
        SectorReader slice = reader.Slice(39 * 512 - 512, 1024);
        slice.Read(0, buffer, 0, 1024);
        Assert.Equal(data.Skip(39 * 512).Take(512), buffer.Take(512));
        Assert.Equal(512L, slice.Unreadable);

        source.Code = 5;   // access denied: not the disk's surface
        Assert.Equal(5, Assert.Throws<RescueReadException>(() => reader.Read(0, buffer, 0, 16 * 512)).Code);
    }

    [Fact]
    public void RescueReaderRetriesBadBlocksSectorBySectorAsTheEffortAllows()
    {
        byte[] data = new byte[(2 << 20) + 1000];
        new Random(9).NextBytes(data);
        // Sector 7 fails for good; sector 20 fails twice, then reads.
        foreach (RescueEffort effort in new[] { RescueEffort.Quick, RescueEffort.Normal, RescueEffort.Thorough })
        {
            var source = new Source(data) { Failing = { [7] = int.MaxValue, [20] = 2 } };
            var copy = new MemoryStream();
            var rescue = new RescueReader { Effort = effort };
            Assert.True(rescue.Copy(source, copy));
            Assert.Empty(rescue.Pending);
            // Quick leaves the whole first block as it failed, and nothing reads it again.
            var bad = effort == RescueEffort.Quick ? new[] { (0L, 1L << 20) }
                : effort == RescueEffort.Normal ? new[] { (7 * 512L, 512L), (20 * 512L, 512L) } : new[] { (7 * 512L, 512L) };
            Assert.Equal(bad, rescue.Bad.Select(b => (b.Offset, b.Length)));
            if (effort == RescueEffort.Quick) Assert.Equal(3, source.Reads);
            Assert.Equal(rescue.Bad.Sum(b => b.Length), rescue.Unreadable);
            byte[] expected = (byte[])data.Clone();
            foreach (ByteRange b in rescue.Bad) Array.Clear(expected, (int)b.Offset, (int)b.Length);
            Assert.Equal(expected, copy.ToArray());
        }
    }

    // A disk in memory whose Failing sectors throw a read error Code that many times more.
    class Source : IBlockSource
    {
        readonly byte[] data;
        public readonly Dictionary<long, int> Failing = new Dictionary<long, int>();
        public int Code = 23, Reads;
        public Source(byte[] data) { this.data = data; }
        public long Length { get { return data.Length; } }
        public int SectorSize { get { return 512; } }
        public int Read(long offset, byte[] target, int count)
        {
            Reads++;
            count = (int)Math.Max(0, Math.Min(count, data.Length - offset));
            var bad = Failing.Keys.Where(s => Failing[s] > 0 && s * 512 < offset + count && s * 512 + 512 > offset).ToList();
            foreach (long s in bad) Failing[s]--;
            if (bad.Count > 0) throw new RescueReadException(Code);
            Buffer.BlockCopy(data, (int)offset, target, 0, count);
            return count;
        }
        public void Dispose() { }
    }

    static SectorReader Reader(Source source) { return new SectorReader(source, 0, source.Length, true); }

    // Entry i of the MBR or extended boot record at sector record: type, first sector, sector count.
    static void Entry(byte[] disk, long record, int i, byte type, long first, long count)
    {
        long e = record * 512 + 446 + 16 * i;
        disk[e + 4] = type;
        BitConverter.GetBytes((uint)first).CopyTo(disk, e + 8);
        BitConverter.GetBytes((uint)count).CopyTo(disk, e + 12);
        disk[record * 512 + 510] = 0x55; disk[record * 512 + 511] = 0xAA;
    }

    static void Boot(byte[] disk, long sector, int at, string text, bool signature)
    {
        Encoding.ASCII.GetBytes(text).CopyTo(disk, sector * 512 + at);
        if (signature) { disk[sector * 512 + 510] = 0x55; disk[sector * 512 + 511] = 0xAA; }
    }

    // Runs a step on the task's thread, as the rescue window does, and waits for it to finish.
    static RecoveryTask Run(Action<RecoveryTask> work)
    {
        var task = new RecoveryTask();
        task.Start(work, "test");
        var clock = Stopwatch.StartNew();
        while (!Finished(task) && clock.Elapsed.TotalSeconds < 60) Thread.Sleep(20);
        lock (task.Gate)
        {
            Assert.True(task.Finished);
            Assert.Equal("", task.Error);
        }
        return task;
    }

    static bool Finished(RecoveryTask task) { lock (task.Gate) return task.Finished; }

    static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(start))
        {
            process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, program + " failed: " + error);
        }
    }
}
