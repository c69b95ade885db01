using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using StorageHealthMonitor;
using Xunit;

// A whole drive rescued to an image file, as the rescue window starts it for "the whole drive", on
// the sample machine with a small disk image the test writes.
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
}
