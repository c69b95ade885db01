using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using StorageHealthMonitor;
using Xunit;

// A whole drive rescued to an image file, as the rescue window starts it for "the whole drive", on
// the sample machine with a small disk image the test writes; and the files on a drive's known
// damaged areas, looked up after a check as the agent does it.
public class AtRiskTests
{
    public AtRiskTests() { TestEnv.Init(); }

    // Runs body with SHM_MACHINE naming a copy of the sample machine beside images/disk1.img
    // (the bytes given), and hands it disk 1 as a check finds it; SHM_MACHINE is put back after.
    static void OnDisk1(byte[] image, Action<DriveSnapshot> body)
    {
        string folder = TestEnv.Folder("machine"), old = Environment.GetEnvironmentVariable("SHM_MACHINE");
        File.Copy(old, Path.Combine(folder, "machine.xml"));
        Directory.CreateDirectory(Path.Combine(folder, "images"));
        File.WriteAllBytes(Path.Combine(folder, "images", "disk1.img"), image);
        Environment.SetEnvironmentVariable("SHM_MACHINE", Path.Combine(folder, "machine.xml"));
        try { body(Collector.Collect(CollectorOptions.From(AppSettings.Load())).Drives.Single(x => x.Number == 1)); }
        finally { Environment.SetEnvironmentVariable("SHM_MACHINE", old); }
    }

    [Fact]
    public void Rescue_of_the_whole_drive_writes_an_image_with_the_drives_bytes()
    {
        var image = new byte[3 << 20];
        new Random(7).NextBytes(image);
        OnDisk1(image, d =>
        {
            string dest = TestEnv.Folder("image-dest");
            // As RescueForm.StartRescue sets it up for "The whole drive, as an image file".
            var job = new RescueJob(new RescueOptions { Destination = dest, Effort = RescueEffort.Normal, DiskNumber = d.Number, DiskName = d.Title, DiskKey = d.Key });
            job.Start();
            for (int i = 0; i < 300; i++) { lock (job.Gate) if (job.Status.Finished) break; Thread.Sleep(50); }
            RescueStatus s = job.Status;
            Assert.True(s.Finished);
            Assert.Equal("", s.Error);
            Assert.Equal(new long[] { 1, 1, 1, 0, 0, image.Length, image.Length }, new long[] { s.FilesTotal, s.FilesDone, s.Ok, s.Damaged, s.Unreadable, s.BytesTotal, s.BytesDone });
            // A fixed-size VHD: the drive's bytes, then the 512-byte footer.
            Assert.Equal(Path.Combine(dest, "Disk 1 image " + DateTime.Now.ToString("yyyy-MM-dd") + ".vhd"), s.Target);
            byte[] written = File.ReadAllBytes(s.Target);
            Assert.Equal(image.Length + 512, written.Length);
            Assert.True(image.SequenceEqual(written.Take(image.Length)));
            Assert.Equal("conectix", Encoding.ASCII.GetString(written, image.Length, 8));
            Assert.Contains("position=" + image.Length, File.ReadAllLines(s.LogPath));
        });
    }

    // D: of the sample machine (disk 1, its partition from byte 1 MiB) made a folder of this
    // computer: Mono reads \\?\D:\ as /D:, the kernel32 stand-in reads D:\ from the current
    // folder, so /D: links to the folder and the current folder is / while the lookup runs.
    [Fact]
    public void Lookup_after_a_check_finds_the_file_on_a_known_damaged_area_and_alerts()
    {
        string vol = TestEnv.Folder("volume-d"), file = Path.Combine(vol, "report.docx"), cwd = Environment.CurrentDirectory;
        File.WriteAllBytes(file, Enumerable.Repeat((byte)7, 65536).ToArray());
        long lcn;
        using (var h = Native.OpenAttributes(file)) lcn = Native.GetExtents(h)[0][1];
        DriveSnapshot d = Collector.Collect(CollectorOptions.From(AppSettings.Load())).Drives.Single(x => x.Number == 1);
        string areas = Path.ChangeExtension(History.FileFor(d.Key), ".areas.xml");
        byte[] kept = File.Exists(areas) ? File.ReadAllBytes(areas) : null;
        Process.Start("ln", "-sfn " + vol + " /D:").WaitForExit();
        try
        {
            Environment.CurrentDirectory = "/";
            AreaStore.Merge(d.Key, new List<BadArea> { new BadArea { Lba = (1048576 + lcn * 4096) / 512 + 8, Sectors = 8, Kind = "drive log", LogCount = 1, Source = "drive error log: unrecovered read error" } });
            // As Agent.Check joins it.
            SystemSnapshot snap = Collector.Collect(CollectorOptions.From(AppSettings.Load()));
            ProtectionState state = ProtectionState.Load();
            List<DriveSnapshot> due = FilesAtRisk.Due(snap, state, false);
            Assert.Contains(due, x => x.Key == d.Key);
            List<FilesAtRisk.DriveLookup> found = FilesAtRisk.LookUp(due, () => false, p => { });
            List<AlertRecord> alerts = FilesAtRisk.Alerts(FilesAtRisk.Apply(state, found), "Copy them.");

            var lookup = found.Single(l => l.Key == d.Key);
            Assert.Null(lookup.Error);
            var hit = lookup.Files.Single(f => f.Path == @"D:\report.docx");
            Assert.Equal((false, 4096L), (hit.Near, hit.FileOffset));
            AtRiskFile listed = state.AtRisk.Single(f => f.Path == @"D:\report.docx");
            Assert.Equal("On a damaged area: drive error log: unrecovered read error", listed.Problem);
            AlertRecord alert = alerts.Single(a => a.Drive == d.ShortName);
            Assert.Equal((Level.Critical, "Files at risk found"), (alert.Level, alert.Title));
            Assert.StartsWith("1 file sits on damaged or hard-to-read areas of " + d.ShortName, alert.Message);
            Assert.EndsWith(". Copy them.", alert.Message);
            // A lookup stopped before it reached the files concludes nothing about where the areas lie.
            Assert.Empty(BadAreaFinder.FindFiles(1, 512, due.Single(x => x.Key == d.Key).BadAreas, () => true, null).NotInFiles);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            File.Delete("/D:");
            if (kept == null) File.Delete(areas); else File.WriteAllBytes(areas, kept);
        }
    }
}
