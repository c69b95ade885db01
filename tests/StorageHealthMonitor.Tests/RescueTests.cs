/*
 * Runs the rescue job and the protection backup against fresh temp folders and checks file counts,
 * copied bytes, logs and the rescue state file. Rescue starts a RescueJob and polls its Status
 * under job.Gate every 50 ms. Backup starts a manual backup on ProtectionService and pumps Windows
 * Forms events until the service's timer has taken the finished job in. The backup tests therefore
 * run through TestEnv.OnUi, the one thread where those timers tick.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using StorageHealthMonitor;
using Xunit;

public class RescueTests
{
    public RescueTests() { TestEnv.Init(); }

    /// <summary>
    /// Write creates any missing parent folders first, so relative paths can go several levels
    /// deep.
    /// </summary>
    static string Write(string folder, string relative, string text)
    {
        string path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    // Started as RescueForm.StartRescue starts it, waited for as its Poll waits.
    static RescueJob Rescue(string dest, bool skipSystem, string source, string snapshotRoot = "")
    {
        // SnapshotLetter is "C" only when a snapshot root is given, and empty otherwise.
        var job = new RescueJob(new RescueOptions { Sources = { source }, Destination = dest, Effort = RescueEffort.Normal, SmallFilesFirst = true, SkipSystemFolders = skipSystem, SnapshotRoot = snapshotRoot, SnapshotLetter = snapshotRoot.Length > 0 ? "C" : "" });
        job.Start();
        // 300 polls of 50 ms give the job about 15 seconds; Finished is read under Gate, the lock
        // the job's status uses.
        for (int i = 0; i < 300; i++) { lock (job.Gate) if (job.Status.Finished) return job; Thread.Sleep(50); }
        throw new TimeoutException("The rescue did not finish");
    }

    // Started as ProtectionPage's Copy starts it; the finished job is taken in on the service's
    // timer, as in the program.
    static BackupStatus Backup(ProtectionService svc)
    {
        // StartBackup returns null when the backup has started.
        Assert.Null(svc.StartBackup(Protection.ManualTrigger, true));
        // The job is kept because svc.Backup becomes null once the timer takes the finished job
        // in.
        var job = svc.Backup;
        // 600 rounds of 20 ms allow about 12 seconds. DoEvents lets the service's timer run on
        // this thread.
        for (int i = 0; i < 600 && svc.Backup != null; i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Null(svc.Backup);
        return job.Status;
    }

    [Fact]
    public void Rescue_copies_every_file_of_a_folder_and_its_report_counts_them()
    {
        string src = TestEnv.Folder("rescue-src"), dest = TestEnv.Folder("rescue-dest");
        // The three files sit at depths 0, 1 and 2, with one of them 3000 bytes long.
        var files = new[] { Write(src, "a.txt", "alpha"), Write(src, "sub/b.txt", "bravo bravo"), Write(src, "sub/deeper/c.bin", new string('c', 3000)) };

        var job = Rescue(dest, true, src);

        RescueStatus s = job.Status;
        Assert.Equal("", s.Error);
        // The four counts are FilesTotal, Ok, Failed and Damaged.
        Assert.Equal(new[] { 3, 3, 0, 0 }, new[] { s.FilesTotal, s.Ok, s.Failed, s.Damaged });
        // Each copy lands under dest at Protection.RelativePath of its source and must match it
        // byte for byte.
        foreach (var f in files)
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(dest, Protection.RelativePath(f))));
        // The log is what the window's "Open log" opens.
        string log = File.ReadAllText(RescueJob.LongPath(s.LogPath));
        Assert.Contains("Result:       3 of 3 files copied in full", log);
        Assert.Contains("Copied from:  " + src, log);
        // The state file holds one full destination path per copied file; the comparison ignores
        // order.
        var state = File.ReadAllLines(Path.Combine(dest, "Rescue state.csv"));
        Assert.Equal(files.Select(f => Path.Combine(dest, Protection.RelativePath(f))).OrderBy(x => x), state.OrderBy(x => x));
    }

    [Fact]
    public void Backup_copies_protected_folders_and_a_second_run_only_what_changed() { TestEnv.OnUi(BackupTwice); }

    static void BackupTwice()
    {
        string dirA = TestEnv.Folder("docs"), dirB = TestEnv.Folder("photos"), backup = TestEnv.Folder("backup");
        string a1 = Write(dirA, "a1.txt", "one"), a2 = Write(dirA, "inner/a2.txt", "two");
        string b1 = Write(dirB, "b1.jpg", "three");
        var settings = new AppSettings { BackupFolder = backup };
        settings.ProtectedFolders.AddRange(new[] { dirA, dirB });
        var svc = new ProtectionService(settings, null);

        var first = Backup(svc);
        Assert.Equal("", first.Error);
        Assert.Equal(new[] { 3, 3, 0, 0 }, new[] { first.Files, first.Copied, first.Unchanged, first.Failed });
        // Copies sit under the service's Root, in "Files", at each source's relative path.
        string Copy(string f) => Path.Combine(svc.Root, "Files", Protection.RelativePath(f));
        foreach (var f in new[] { a1, a2, b1 }) Assert.Equal(File.ReadAllText(f), File.ReadAllText(Copy(f)));
        DateTime firstComplete = svc.State.LastComplete;
        Assert.NotEqual(DateTime.MinValue, firstComplete);

        File.WriteAllText(a2, "two, changed");
        // The write time is moved a minute ahead so it differs from the one recorded at the first
        // run.
        File.SetLastWriteTimeUtc(a2, DateTime.UtcNow.AddMinutes(1));
        string b2 = Write(dirB, "b2.jpg", "four");

        var second = Backup(svc);
        Assert.Equal("", second.Error);
        // Of 4 files, 2 are copied (the changed a2 and the new b2) and 2 are unchanged (a1 and
        // b1).
        Assert.Equal(new[] { 4, 2, 2, 0 }, new[] { second.Files, second.Copied, second.Unchanged, second.Failed });
        Assert.Equal("two, changed", File.ReadAllText(Copy(a2)));
        Assert.Equal("four", File.ReadAllText(Copy(b2)));
        Assert.True(svc.State.LastComplete > firstComplete);
        Assert.StartsWith("2 new or changed files copied", svc.State.LastResult);
        // LastCopied is also stored, and ProtectionState.Load reads it back as 2.
        Assert.Equal(2, ProtectionState.Load().LastCopied);
    }

    [Fact]
    public void Rescue_lists_a_file_it_cannot_read_and_a_second_run_retries_only_that()
    {
        string src = TestEnv.Folder("rescue-src"), dest = TestEnv.Folder("rescue-dest");
        Write(src, "good.txt", "fine");
        Write(src, "sub/also.txt", "fine too");
        // A link to nothing is listed with the folder but can't be opened.
        string broken = Path.Combine(src, "sub", "broken.doc");
        // This needs the ln command on PATH to make the symbolic link.
        System.Diagnostics.Process.Start("ln", "-s /nonexistent/shm-gone \"" + broken + "\"").WaitForExit();

        var s = Rescue(dest, true, src).Status;
        // The link is counted with the folder: 3 files, 2 copied and 1 failed.
        Assert.Equal(new[] { 3, 2, 1 }, new[] { s.FilesTotal, s.Ok, s.Failed });
        var p = Assert.Single(s.Problems);
        Assert.Equal(new[] { broken, "Failed" }, new[] { p.Path, p.Status });
        Assert.False(File.Exists(Path.Combine(dest, Protection.RelativePath(broken))));
        string log = File.ReadAllText(RescueJob.LongPath(s.LogPath));
        Assert.Contains("Could not be copied:", log);
        // The log line is the path and the problem's detail, joined by "  -  ".
        Assert.Contains("  " + broken + "  -  " + p.Detail, log);

        // Into the same folder again: what came out whole is not copied twice, the rest is tried again.
        s = Rescue(dest, true, src).Status;
        // On the second run, 2 files count as already copied, nothing else copies, and the broken
        // link fails again.
        Assert.Equal(new[] { 3, 2, 0, 1 }, new[] { s.FilesTotal, s.AlreadyCopied, s.Ok, s.Failed });
    }

    [Fact]
    public void Rescue_of_a_whole_volume_leaves_out_its_system_folders_only_when_asked()
    {
        // A shadow copy's device path is a volume root, as RescueForm's snapshot copy gives it.
        string volume = TestEnv.Folder("volume");
        // Of the 7 files, 4 sit in the volume root's system names. The 3 kept when skipping are
        // the same names deeper down, plus notes.txt.
        foreach (var f in new[] { "Windows/System32/kernel32.dll", "Program Files/App/app.exe", "$Recycle.Bin/x.txt", "pagefile.sys", "Users/me/Windows/keep.txt", "Users/me/pagefile.sys", "notes.txt" })
            Write(volume, f, "x");
        foreach (bool skip in new[] { true, false })
        {
            // The volume is both the source and the snapshot root, so SnapshotLetter is "C".
            var s = Rescue(TestEnv.Folder("dest"), skip, volume, volume).Status;
            Assert.Equal(skip ? new[] { 3, 3 } : new[] { 7, 7 }, new[] { s.FilesTotal, s.Ok });
        }
    }

    [Fact]
    public void Backup_refuses_a_copy_inside_a_protected_folder_and_leaves_out_lock_files_and_missing_folders() { TestEnv.OnUi(BackupRules); }

    static void BackupRules()
    {
        // The "gone" folder is never created.
        string docs = TestEnv.Folder("docs"), gone = Path.Combine(TestEnv.Temp, "gone-" + Guid.NewGuid().ToString("N"));
        Write(docs, "report.docx", "text");
        // The "~$" lock file and the ".shm-partial" leftover must both be left out.
        Write(docs, "~$report.docx", "lock");
        Write(docs, "old.txt.shm-partial", "leftover");
        // A backup folder that is itself a protected folder must be refused.
        var settings = new AppSettings { BackupFolder = docs };
        settings.ProtectedFolders.AddRange(new[] { docs, gone });
        var svc = new ProtectionService(settings, null);

        var refused = Backup(svc);
        Assert.StartsWith("The copy can't go inside a folder it protects (" + docs + ")", refused.Error);
        Assert.Equal(refused.Error, svc.State.LastError);
        // After the refusal, the backup root was never created.
        Assert.False(Directory.Exists(svc.Root));
        // "docs2" is beside "docs", not in it; no place chosen is a problem of its own.
        Assert.Null(Protection.DestinationProblem(docs + "2", new[] { docs }));
        Assert.Equal("Choose where the copy is kept.", Protection.DestinationProblem("", new[] { docs }));

        settings.BackupFolder = TestEnv.Folder("backup");
        var s = Backup(svc);
        // One file is found (report.docx) and copied, and the missing folder counts as the 1
        // failure.
        Assert.Equal(new[] { 1, 1, 1 }, new[] { s.Files, s.Copied, s.Failed });
        Assert.Equal(new[] { "report.docx" }, Directory.GetFiles(Path.Combine(svc.Root, "Files", Protection.RelativePath(docs))).Select(Path.GetFileName));
        Assert.Equal(gone, Assert.Single(s.Problems).Path);
        Assert.Equal(1, svc.State.LastProblems);
        // The log lists the missing folder under its heading, indented by two spaces.
        Assert.Contains("Couldn't be copied:" + Environment.NewLine + "  " + gone, File.ReadAllText(s.LogPath));
    }
}
