/*
 * Runs a drive check that a user asks for, on a worker thread. The check can include the drive's
 * built-in self-test (through the NVMe self-test log, or through WMI for ATA), a read pass over
 * the used space or the whole surface, and a write-and-verify pass with pattern files; each phase
 * is skipped once Stop is set. The drive's counters are read before and after, so Compare can add
 * what the drive itself recorded. Each phase appends a line to the record's Steps and adds
 * findings to the shared replace, caution and parts lists, which Decide turns into the verdict in
 * Run's finally block. Progress fields are published under Gate for a form to poll, and
 * RequestStop cancels the blocked disk request through the worker thread's handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace StorageHealthMonitor
{
    /// <summary>
    /// Deliberate checks of a drive, asked for from the drive's listing page. Runs on its own thread so the
    /// form keeps working.
    ///
    /// The drive's own counters are read before and after. When they moved during the test, that is evidence the monitor
    /// could not collect from outside the drive, and it says so.
    ///
    /// Self-test, then read, then write, because that is the order a drive proves things in: a write test run on a drive
    /// with bad blocks can trample the data they belong to before the read test gets to them.
    /// </summary>
    public class DriveTest
    {
        /// <summary>
        /// Only keeps the options and the drive snapshot; nothing touches the disk until Start or
        /// RunNow is called.
        /// </summary>
        public DriveTest(DriveTestOptions options)
        {
            o = options;
            d = options.Drive;
        }

        /// <summary>
        /// Which phases run and how: SelfTest 2 means extended and any other positive value means
        /// short, plus the write size and folder.
        /// </summary>
        readonly DriveTestOptions o;
        /// <summary>
        /// Run refuses a drive without a Number; the self-test, read and counter code address the
        /// drive by that number or by its PnpId.
        /// </summary>
        readonly DriveSnapshot d;
        /// <summary>
        /// Set only by Start; Running reads it, so it stays null when RunNow is used.
        /// </summary>
        Thread thread;
        /// <summary>
        /// Checked between disk requests by every loop; volatile so the worker sees a write from
        /// the form thread without taking a lock.
        /// </summary>
        public volatile bool Stop;

        /// <summary>
        /// Guards Step, Phase, Detail, Fraction, Finished and Result as one group, so a reader
        /// holding it sees values written by the same Set call together.
        /// </summary>
        public readonly object Gate = new object();
        public string Phase = "";
        public string Detail = "";
        /// <summary>
        /// Phase number: 1 is the self-test, 2 the read test, 3 the write test, 4 the counter
        /// comparison.
        /// </summary>
        public int Step;
        public double Fraction;
        /// <summary>
        /// Set together with Result, under Gate, as the last act of Run; a reader that sees it true
        /// also sees the record.
        /// </summary>
        public bool Finished;
        public DriveTestRecord Result;

        /// <summary>The thread doing the current disk request, so the form can stop it.</summary>
        readonly object workerGate = new object();
        /// <summary>
        /// The handle from OpenThread, held only while Run executes and zero otherwise; workerGate
        /// keeps RequestStop from using it after Run has closed it.
        /// </summary>
        IntPtr worker;

        /// <summary>
        /// True while we have asked the drive to run its own test. Cleared when the drive has finished.
        ///
        /// A self-test still running when the test ends is aborted.
        /// </summary>
        bool selfTestRunning;

        /// <summary>Whether the self-test gave a result that counts as a check of the drive.</summary>
        bool selfTestJudged;

        /// <summary>Findings that call for replacing the drive, and findings that call for caution.</summary>
        readonly List<string> replace = new List<string>();
        /// <summary>
        /// Filled by every phase. Decide gives replace precedence, and caution entries reach the
        /// record only when replace is empty.
        /// </summary>
        readonly List<string> caution = new List<string>();

        /// <summary>What was actually looked at, for the verdict.</summary>
        readonly List<string> parts = new List<string>();

        public void Start()
        {
            // A background thread, so an unfinished test doesn't keep the process alive when the
            // form closes.
            thread = new Thread(Run) { IsBackground = true, Name = "Drive test" };
            thread.Start();
        }

        /// <summary>Runs the test on the calling thread and returns when it is done.
        ///
        /// For use without a form; the page uses Start.</summary>
        public DriveTestRecord RunNow()
        {
            // Blocks until all phases and Decide have run; Result is set in Run's finally block,
            // so it is filled even when a phase threw.
            Run();
            return Result;
        }

        /// <summary>
        /// False before Start and after Run returns, and always false for RunNow, since thread
        /// stays null there.
        /// </summary>
        public bool Running { get { return thread != null && thread.IsAlive; } }

        /// <summary>
        /// Asks the test to stop and unblocks the disk request it may be waiting in.
        ///
        /// Cancelling the request the worker thread waits in is what lets Run() finish.
        /// </summary>
        public void RequestStop()
        {
            // Stop is set before the cancel, so when the cancelled read throws inside Run, the
            // catch block already sees Stop and treats the error as the user's stop rather than a
            // failure.
            Stop = true;
            lock (workerGate)
            {
                // Cancels only a request already in progress on the worker; a worker between
                // requests is stopped by the loops' Stop checks.
                if (worker != IntPtr.Zero) Native.CancelSynchronousIo(worker);
            }
        }

        /// <summary>
        /// The only writer of the progress fields; it takes Gate so the four values change
        /// together.
        /// </summary>
        void Set(int step, string phase, string detail, double fraction)
        {
            lock (Gate)
            {
                Step = step;
                Phase = phase;
                Detail = detail;
                // Clamped because some callers pass time estimates: 7 minutes into a self-test
                // quoted at 5 minutes gives 1.4, which is shown as 1.
                Fraction = Math.Max(0, Math.Min(1, fraction));
            }
        }

        /// <summary>
        /// Runs the phases in order, each only when its option is on and Stop is still clear, then
        /// always decides, saves and publishes in finally.
        /// </summary>
        void Run()
        {
            lock (workerGate)
            {
                // A real handle to the calling thread, so another thread can cancel what it waits in.
                worker = Native.OpenThread(Native.THREAD_TERMINATE, false, Native.GetCurrentThreadId());
            }

            // Created before the try, so the finally block can decide and save it whatever
            // happened.
            var record = new DriveTestRecord
            {
                Time = DateTime.Now,
                Key = d.Key, Title = d.Title, Scheduled = o.Scheduled
            };

            try
            {
                // Every disk access below addresses the drive by this number.
                if (!d.Number.HasValue)
                    throw new InvalidOperationException("Windows doesn't give this drive a disk number, so it can't be tested.");

                // Read before any phase, so the write test's health comparison and Compare both
                // measure against the drive's state before this test touched it.
                var before = Counters.Read(d);

                if (o.SelfTest > 0 && !Stop) SelfTest(record);
                if (o.ReadTest && !Stop) ReadTest(record);
                // The write test gets the counters from the start for its own health comparison;
                // Compare reads them afresh at the end.
                if (o.WriteBytes > 0 && !Stop) WriteTest(record, before);

                Set(4, "Comparing the drive's counters", "", 1);
                if (!Stop) Compare(record, before, Counters.Read(d));
            }
            catch (Exception ex)
            {
                var re = ex as RescueReadException;
                // An error counts as the user's own stop only when Stop was already set and the
                // exception is a cancellation or a read error with code 995; any other error is
                // reported even during a stop.
                bool stoppedByUs = Stop && (ex is OperationCanceledException
                    || (re != null && re.Code == 995));
                if (!stoppedByUs)
                {
                    AppLog.Write("Drive test failed: " + ex);
                    // A vanished device is a finding about the drive and goes to replace, leaving
                    // Stop clear; access and other errors only add a step.
                    if (re != null && re.IsDeviceGone)
                        replace.Add("The drive stopped responding during the test. Check its cable or connection; "
                            + "if it happens again, the drive is failing");
                    else if ((re != null && re.Code == Native.ERROR_ACCESS_DENIED) || ex is UnauthorizedAccessException)
                        record.Steps.Add("The test needs full access: choose Allow full access, then test again.");
                    else
                        record.Steps.Add("The test stopped because of an error: " + ex.Message);
                    // Setting Stop here makes Decide mark the result incomplete, unless replace
                    // has an entry, rather than letting the phases that did finish read as a full
                    // pass.
                    if (re == null || !re.IsDeviceGone) Stop = true;
                }
            }
            finally
            {
                // Leave nothing the drive is still doing, behind us.
                if (selfTestRunning) AbortSelfTest();

                // Decide runs even after an exception, so findings gathered before the failure
                // still shape the verdict.
                Decide(record);
                // Kept when it says something.
                if (record.Verdict != TestVerdict.Incomplete || record.Steps.Count > 0) TestStore.Save(record);

                lock (workerGate)
                {
                    if (worker != IntPtr.Zero) Native.CloseHandle(worker);
                    worker = IntPtr.Zero;
                }
                // Published last, after the save, so a form that sees Finished never sees a
                // half-built record.
                lock (Gate) { Result = record; Finished = true; }
            }
        }

        // ------------------------------------------------------------- Self test

        void SelfTest(DriveTestRecord record)
        {
            string kind = o.SelfTest == 2 ? "extended" : "short";
            var t = TestAbilities.For(d);
            // A drive without a self-test gets a step saying so and adds nothing to parts, so this
            // phase alone can't lead to a Keep verdict.
            if (!t.SelfTest)
            {
                record.Steps.Add("Self-test: not available. " + t.SelfTestNote);
                return;
            }

            // The drive's own duration estimate; both polling loops use it for progress and for a
            // time limit of three times the estimate plus ten minutes.
            int minutes = o.SelfTest == 2 ? t.ExtendedMinutes : t.ShortMinutes;
            Set(1, "The drive is testing itself (" + kind + " self-test)",
                "It keeps working normally meanwhile. Usually about " + minutes + " minute" + (minutes == 1 ? "" : "s") + ".", 0);

            // A drive with NVMe data goes through the NVMe admin path; any other drive goes
            // through WMI's ATA failure-predict methods.
            string stepResult = d.Nvme != null
                ? NvmeSelfTest(minutes)
                : AtaSelfTest(minutes);
            // Null means the polling loop saw Stop: no step is written, and Run's finally aborts
            // the self-test still running.
            if (stepResult == null) return;     // stopped
            // Only a pass or a failure counts as a check; interrupted or refused tests add a step
            // but no part.
            if (selfTestJudged) parts.Add(kind + " self-test");
            record.Steps.Add("Self-test (" + kind + "): " + stepResult);
        }

        /// <summary>
        /// Starts an NVMe self-test, or takes over one already running, then polls the log every
        /// two seconds until the current-operation byte reads 0 and reads the newest result entry.
        /// Returns null when stopped, otherwise the text that follows "Self-test (kind): ".
        /// </summary>
        string NvmeSelfTest(int minutes)
        {
            int n = d.Number.Value;
            // A self-test still running when the monitor started us: watch that one rather than start another,
            // which the drive refuses while one is running.
            int status;
            byte[] log = Native.GetNvmeSelfTestLog(n);
            // A non-zero log[0] means a self-test is already in progress, and this method watches
            // it instead of starting one.
            bool existing = log != null && log[0] != 0;
            if (!existing)
            {
                // Only the returned status is used, to tell whether the drive accepted the
                // command.
                status = Native.NvmeSelfTest(n, o.SelfTest == 2 ? Native.DST_EXTENDED : Native.DST_SHORT, out int _);
                // 0 = accepted; anything else was refused.
                if (status != Native.ERROR_SUCCESS)
                {
                    // A refusal right after the log read non-zero means the drive started one between the two
                    // calls; watch that one instead.
                    log = Native.GetNvmeSelfTestLog(n);
                    // Still no test running after the refusal, so report why: access denied gets
                    // its own wording, and other codes are shown in hex, e.g. status 50 reads
                    // "code 0x32".
                    if (log == null || log[0] == 0)
                        return status == Native.ERROR_ACCESS_DENIED
                            ? "couldn't start: it needs full access."
                            : "couldn't be started from Windows on this computer (code 0x" + status.ToString("X") + "). "
                              + "The other parts of the test still tell you a lot.";
                }
            }

            // From here until the result is read, Run's finally aborts the test on the drive if
            // this method leaves early.
            selfTestRunning = true;
            var watch = Stopwatch.StartNew();
            // A drive quoting 2 minutes gets 16; a drive quoting 0 still gets the 10-minute floor.
            double limit = Math.Max(10, minutes * 3 + 10);  // 3x what the drive says, plus slack

            // Wait for the log to show progress before trusting a 0 in the current-operation field.
            Thread.Sleep(1500);
            while (true)
            {
                // Returns without clearing selfTestRunning, so Run's finally aborts the test on
                // the drive.
                if (Stop) return null;
                log = Native.GetNvmeSelfTestLog(n);
                // The last log read is kept for the result parse below the loop.
                if (log != null && log[0] == 0) break;
                // Bit 7 of byte 1 is masked off, leaving the percentage done, e.g. 0x9E shows 30%.
                if (log != null)
                    Set(1, "The drive is testing itself", (log[1] & 0x7F) + "% done. It keeps working normally meanwhile.",
                        (log[1] & 0x7F) / 100.0);
                else
                    Set(1, "The drive is testing itself", "It keeps working normally meanwhile.",
                        watch.Elapsed.TotalMinutes / Math.Max(1, minutes));
                // AbortSelfTest clears selfTestRunning itself, so Run's finally doesn't abort a
                // second time.
                if (watch.Elapsed.TotalMinutes > limit)
                {
                    AbortSelfTest();
                    caution.Add("The drive's self-test didn't finish in the time the drive itself gives for it");
                    return "didn't finish in time.";
                }
                Thread.Sleep(2000);
            }
            selfTestRunning = false;

            // The result is read from bytes 4 and 5, so a log shorter than 32 bytes is not parsed.
            if (log == null || log.Length < 32) return "finished, but its result couldn't be read.";

            int newestStatus = log[4];
            // The high nibble is the code shown only in the default text, the low nibble the
            // result, e.g. 0x25 gives code 2 and result 5, a fatal failure that counts as judged.
            int code = newestStatus >> 4;
            int result = newestStatus & 0xF;
            // Result 0 (passed) and results 5 to 7 (failed) count as a check; 1 to 4, 8 and
            // unknown values add no part.
            selfTestJudged = result == 0 || (result >= 5 && result <= 7);
            switch (result)
            {
                case 0: return "passed.";
                // Result 1 adds neither caution nor replace, only the step.
                case 1: return "was stopped before the end.";
                case 2:
                case 3:
                case 4:
                case 8:
                    caution.Add("The drive's self-test was interrupted (by a reset or a power event); run the test again");
                    return "was interrupted by the drive or Windows.";
                case 5:
                    replace.Add("The drive's self-test failed with a fatal error");
                    return "FAILED with a fatal error.";
                case 6:
                case 7:
                    // Byte 5 is reported as the segment that failed.
                    replace.Add("The drive's self-test failed: part of the drive didn't pass (segment " + log[5] + ")");
                    return "FAILED: part of the drive didn't pass.";
                default:
                    return "finished with result " + result + " (code " + code + ").";
            }
        }

        /// <summary>
        /// Starts the ATA self-test through the ExecuteSelfTest method of the drive's
        /// failure-predict WMI instance, then polls SelfTestStatus every five seconds; it returns
        /// the same kinds of values as the NVMe path.
        /// </summary>
        string AtaSelfTest(int minutes)
        {
            ManagementObject method = null;
            // Instances match when their InstanceName starts with the drive's PnpId, ignoring
            // case; when several match, the last one is used.
            foreach (ManagementObject m in Wmi.Query("root\\wmi",
                "SELECT * FROM MSStorageDriver_FailurePredictFunction", null))
                if (Wmi.Str(m, "InstanceName").StartsWith(d.PnpId, StringComparison.OrdinalIgnoreCase))
                    method = m;

            if (method == null)
                return "couldn't be started from Windows on this computer.";

            try
            {
                var inParams = method.GetMethodParameters("ExecuteSelfTest");
                // Subcommand 2 for the extended test, 1 for the short one.
                inParams["SubCommand"] = (byte)(o.SelfTest == 2 ? 0x02 : 0x01);
                var output = method.InvokeMethod("ExecuteSelfTest", inParams, null);

                object res = output == null ? null : output["ReturnCode"];
                // A missing ReturnCode is taken as accepted; only a non-zero code is a refusal.
                if (res != null && Convert.ToInt32(res, CultureInfo.InvariantCulture) != 0)
                    return "couldn't be started (code " + res + ").";
            }
            catch (Exception ex)
            {
                // Any exception from the WMI call ends this phase with a step, and Run goes on
                // with the read test.
                return "couldn't be started from Windows on this computer (" + ex.Message.TrimEnd('.') + ").";
            }

            selfTestRunning = true;
            var watch = Stopwatch.StartNew();
            // Gives the drive time to report the new test before the first status read.
            Thread.Sleep(3000);

            // Starts as running with nothing left, so that while no matching status instance is
            // found, the loop keeps waiting until the time limit instead of reading a result.
            int status = 0xF0;
            int code;
            while (true)
            {
                if (Stop) return null;

                ManagementObject data = null;
                foreach (ManagementObject mo in Wmi.Query("root\\wmi",
                    "SELECT InstanceName, SelfTestStatus FROM MSStorageDriver_ATAPISmartData", null))
                    if (Wmi.Str(mo, "InstanceName").StartsWith(d.PnpId, StringComparison.OrdinalIgnoreCase))
                        data = mo;

                // A missing or null status keeps the previous value.
                if (data != null) status = Wmi.Int(data, "SelfTestStatus") ?? status;

                code = status >> 4;
                if (code != 0x0F) break;        // 15 = still running, the low nibble is the tens of percent left

                // Status 0xF3 has code 15, so polling goes on; 3 × 10 = 30% is left, shown as 70%
                // done.
                int percentLeft = (status & 0xF) * 10;
                Set(1, "The drive is testing itself", (100 - percentLeft) + "% done. It keeps working normally meanwhile.",
                    (100 - percentLeft) / 100.0);

                // The same limit as the NVMe path: a 2-minute estimate allows 16 minutes.
                if (watch.Elapsed.TotalMinutes > minutes * 3 + 10)
                {
                    AbortSelfTest();
                    caution.Add("The drive's self-test didn't finish in the time the drive itself gives for it");
                    return "didn't finish in time.";
                }
                Thread.Sleep(5000);
            }
            selfTestRunning = false;

            // Codes 1 and 2 are interruptions and don't count as a check; every other finished
            // code does, unknown ones included.
            selfTestJudged = code != 1 && code != 2;
            switch (code)
            {
                case 0: return "passed.";
                case 1:
                case 2:
                    caution.Add("The drive's self-test was interrupted; run the test again");
                    return "was interrupted.";
                case 3:
                    replace.Add("The drive's self-test failed with a fatal error");
                    return "FAILED with a fatal error.";
                case 5:
                    replace.Add("The drive's self-test found an electrical fault");
                    return "FAILED: electrical fault.";
                case 6:
                    replace.Add("The drive's self-test found a fault in the mechanism that moves the heads");
                    return "FAILED: head positioning (servo) fault.";
                case 7:
                    replace.Add("The drive's self-test found parts of the disk it can't read");
                    return "FAILED: read fault.";
                case 8:
                    replace.Add("The drive's self-test found signs of physical damage");
                    return "FAILED: handling damage.";
                // Any code not listed is treated as a failure.
                default:
                    replace.Add("The drive's self-test failed");
                    return "FAILED.";
            }
        }

        /// <summary>
        /// Clears the flag first, so a failed abort is not tried again from Run's finally; errors
        /// are only logged.
        /// </summary>
        void AbortSelfTest()
        {
            selfTestRunning = false;
            try
            {
                if (d.Nvme != null)
                {
                    int dummy;
                    // DST_ABORT goes through the same call that starts a test; its status is not
                    // checked.
                    Native.NvmeSelfTest(d.Number.Value, Native.DST_ABORT, out dummy);
                }
                else
                {
                    // Sends subcommand 0x7F through ExecuteSelfTest to every matching instance,
                    // the same method that started the test.
                    foreach (ManagementObject m in Wmi.Query("root\\wmi",
                        "SELECT * FROM MSStorageDriver_FailurePredictFunction", null))
                        if (Wmi.Str(m, "InstanceName").StartsWith(d.PnpId, StringComparison.OrdinalIgnoreCase))
                        { var p = m.GetMethodParameters("ExecuteSelfTest"); p["SubCommand"] = (byte)0x7F; m.InvokeMethod("ExecuteSelfTest", p, null); }
                }
            }
            catch (Exception ex) { AppLog.Write("Could not stop the self-test: " + ex.Message); }
        }

        // ------------------------------------------------------------- Read test

        /// <summary>The parts of the drive to read: the whole surface, or what its volumes use, the start of the
        /// disk, and the partitions whose file table couldn't be read.</summary>
        List<ByteRange> ReadRegions(SectorReader disk, out string what)
        {
            // Used only to read the partition table below.
            var target = new ScanTarget { Disk = d.Number.Value, Title = d.Title, PhysicalDisk = d.Number };

            // Whole-surface mode ignores volumes and partitions and returns one range covering the
            // disk.
            if (o.WholeSurface)
            {
                what = "the whole surface";
                return new List<ByteRange> { new ByteRange(0, disk.Length) };
            }

            var regions = new List<ByteRange>();
            var covered = new List<long[]>();

            // Volumes without a letter can't be opened here and are left to the partition pass
            // below.
            foreach (var v in d.Volumes.Where(x => x.Letter.Length > 0))
            {
                if (Stop) break;
                var extents = Native.GetVolumeDiskExtents(v.Letter[0]);
                // Each extent is read as {disk number, start, length}; a volume with several
                // extents, or on another disk, is skipped, so its partition is read whole later.
                if (extents.Count != 1 || extents[0][0] != d.Number.Value) continue;

                Set(2, "Finding where the data is", "Reading the file table of " + v.Letter + ":", 0);
                // A volume whose file table can't be parsed throws InvalidDataException, which is
                // swallowed; the volume stays uncovered, so its partition is read in full below.
                try
                {
                    using (var source = new ScanTarget { Letter = v.Letter[0] }.Open())
                    {
                        var ntfs = NtfsVolume.Open(source);
                        ntfs.Scan(false, () => Stop, null);
                        if (!ntfs.HasBitmap) continue;
                        // Used ranges relative to the volume become disk offsets by adding the
                        // volume's start and are cut at the volume's length, e.g. a range at 4096
                        // in a volume starting at 1 MiB is read at 1 MiB + 4096.
                        foreach (var r in ntfs.UsedSpace()) regions.Add(new ByteRange(extents[0][1] + r.Offset, Math.Min(r.Length, extents[0][2] - r.Offset)));
                        // Records the volume's start and length, so the partition pass doesn't
                        // read this partition again in full.
                        covered.Add(new[] { extents[0][1], extents[0][2] });
                    }
                }
                catch (InvalidDataException) { }
            }

            var partitions = Partitions.FromTable(disk, target);
            // With no partitions and no mapped volume there is nothing to narrow the read to, so
            // the whole disk is read.
            if (partitions.Count == 0 && covered.Count == 0)
            {
                what = "the whole drive (it has no partition table)";
                return new List<ByteRange> { new ByteRange(0, disk.Length) };
            }
            regions.Add(new ByteRange(0, Math.Min(disk.Length, 1L << 20)));
            // A partition starting within 4096 bytes of a mapped volume's start counts as covered;
            // a partition and a volume both at 1048576 skip the full read.
            foreach (var p in partitions)
                if (!covered.Any(v => Math.Abs(v[0] - p.Offset) < 4096))
                    regions.Add(new ByteRange(p.Offset, Math.Min(p.Length, disk.Length - p.Offset)));

            what = "everything stored on it";
            // Empty ranges are dropped and the rest are sorted by offset, so the read moves front
            // to back across the disk.
            return regions.Where(r => r.Length > 0).OrderBy(r => r.Offset).ToList();
        }

        // Read every region once, in order, one disk request at a time.
        void ReadTest(DriveTestRecord record)
        {
            Set(2, "Preparing the read test", "", 0);

            // Opens the physical disk by number; all reads below, the slow-area pass included, use
            // this one handle.
            using (var drive = BlockSource.OpenDisk(d.Number.Value))
            {
                var disk = new SectorReader(drive, 0, drive.Length, false);
                string what;
                var regions = ReadRegions(disk, out what);

                // The progress total. After rounding up to whole sectors, done can pass it, which
                // is why the display caps done.
                long todo = regions.Sum(r => r.Length);
                long done = 0, failedBytes = 0;
                // Request starts and sizes are kept whole multiples of this.
                int chunk = Math.Max(512, drive.SectorSize);

                var buffer = new byte[1 << 20];
                var times = new List<float>();              // per-request latency, for the slow-window pass
                var timedOffsets = new List<long>();        // the offset each of those was for
                var damaged = new List<ByteRange>();

                var clock = Stopwatch.StartNew();
                foreach (var region in regions)
                {
                    // The start is rounded down to a sector boundary, e.g. offset 1000 with
                    // 512-byte sectors starts at 512.
                    long pos = region.Offset / chunk * chunk;
                    while (pos < region.Offset + region.Length && !Stop)
                    {
                        int want = (int)Math.Min(buffer.Length, region.Offset + region.Length - pos);
                        // The size is rounded up to a whole sector, e.g. 1000 bytes left becomes
                        // 1024, so the last request may run past the region's end.
                        want = (want + chunk - 1) / chunk * chunk;

                        var before = clock.ElapsedTicks;
                        try
                        {
                            drive.Read(pos, buffer, want);
                            // Latency in milliseconds. Failed requests enter neither list, so the
                            // slow pass only sees requests that answered.
                            times.Add((float)((clock.ElapsedTicks - before) * 1000.0 / Stopwatch.Frequency));
                            timedOffsets.Add(pos);
                        }
                        catch (RescueReadException ex)
                        {
                            // Only damage is retried sector by sector; any other read error goes
                            // up to Run.
                            if (!ex.IsDamage) throw;
                            // Find out which sectors are gone, rather than losing the whole request.
                            failedBytes += ReadSectors(drive, pos, want, chunk, damaged);
                        }
                        pos += want;
                        done += want;

                        // Progress is reported every 32 timed requests; failed requests don't
                        // advance that count.
                        if (timedOffsets.Count % 32 == 0)
                            Set(2, "Reading " + what, Fmt.Capacity(Math.Min(done, todo)) + " of " + Fmt.Capacity(todo)
                                + (clock.Elapsed.TotalSeconds > 1
                                    ? ", " + Fmt.Capacity(done / clock.Elapsed.TotalSeconds) + "/s" : "")
                                + (failedBytes > 0 ? ". Unreadable so far: " + Fmt.Capacity(failedBytes) : ""),
                                todo > 0 ? done / (double)todo : 1);
                    }
                    if (Stop) break;
                }

                // A stopped read adds no part and no area record, so the verdict can't rest on it.
                if (Stop && done < todo)
                {
                    record.Steps.Add("Read test: stopped after " + Fmt.Capacity(done) + " of " + Fmt.Capacity(todo) + ".");
                    return;
                }

                bool hdd = d.MediaType == "HDD";

                // Places that answered, but an order of magnitude slower than the drive's own median
                // are what "a platter that is about to fail" looks like from outside.
                int slowAreas = 0;
                var slowRanges = new List<ByteRange>();
                // More than 20 timings are needed before the median means anything.
                if (times.Count > 20)
                {
                    var sorted = times.OrderBy(x => x).ToList();
                    double median = sorted[sorted.Count / 2];
                    // Slow means ten times the median, but never below 400 ms for a hard disk or
                    // 60 ms otherwise, e.g. an SSD with a 2 ms median uses 60 and an HDD with a 50
                    // ms median uses 500.
                    double limit = Math.Max(median * 10, hdd ? 400 : 60);
                    foreach (int i in Enumerable.Range(0, times.Count).Where(
                        i => times[i] > limit).Take(2000))
                    {
                        if (Stop) break;
                        var first = clock.ElapsedTicks;
                        // Each slow offset is read once more as 1 MiB; errors are ignored, and
                        // only a second slow answer counts the area.
                        try { drive.Read(timedOffsets[i], buffer, 1 << 20); }
                        catch (RescueReadException) { }
                        if ((clock.ElapsedTicks - first) * 1000.0 / Stopwatch.Frequency <= limit) continue;
                        slowAreas++;
                        ByteRange.Append(slowRanges, timedOffsets[i], 1 << 20);
                    }
                }

                // The share of timed requests that were slow twice, e.g. 150 of 10000 gives 0.015,
                // above the 1% line used below.
                double slowRatio = times.Count == 0 ? 0 : slowAreas / (double)times.Count;

                // The test just read every part of the drive the filesystem says is used, so record what was read,
                // which of it couldn't be read, and where it was slow.
                if (!Stop)
                    AreaStore.RecordReadTest(d.Key, chunk, regions, damaged,
                        hdd || slowRatio > 0.01 ? slowRanges : new List<ByteRange>(), DateTime.Now);

                // Reached only when the read finished, so a stopped read can't make the verdict
                // possible.
                parts.Add(o.WholeSurface ? "whole-surface read test" : "read test");

                var sb = new StringBuilder("Read test: read " + what + ", " + Fmt.Capacity(done) + " in "
                    + Fmt.Elapsed(clock.Elapsed.TotalSeconds) + " (" + Fmt.Capacity(done / Math.Max(0.001, clock.Elapsed.TotalSeconds)) + "/s).");

                if (failedBytes > 0)
                {
                    sb.Append(" " + Fmt.Capacity(failedBytes) + " could NOT be read, in " + damaged.Count + (damaged.Count == 1 ? " place" : " places") + ".");
                    replace.Add("Part of the data stored on the drive can't be read (" + Fmt.Capacity(failedBytes)
                        + "): copy what you need with Rescue data now");
                }
                else sb.Append(" Every part could be read.");

                if (slowAreas > 0)
                    sb.Append(" " + slowAreas + (slowAreas == 1 ? " area was" : " areas were") + " unusually slow to read"
                              + (slowRatio > 0.01 ? "." : ", which is normal in small numbers."));
                if (slowRatio > 0.01)
                    caution.Add("Many parts of the stored data are slow to read (" + (slowRatio * 100).ToString("0.#", CultureInfo.CurrentCulture)
                        + "%): the drive has to retry, an early sign of wear");

                // For drives other than hard disks with under 2 GiB (2L << 30) to read, the step
                // says how little was checked.
                if (!hdd && todo < (2L << 30))
                    sb.Append(" The drive holds little data, so this part checked only a small part of it.");

                record.Steps.Add(sb.ToString());
            }
        }

        /// <summary>
        /// Returns the bytes counted as unreadable and appends their ranges to bad; a sector that
        /// reads resets the run of failures.
        /// </summary>
        long ReadSectors(BlockSource source, long pos, int n, int sectorSize, List<ByteRange> bad)
        {
            // A failed request is retried one sector at a time; after 64 unreadable sectors in a row the rest of
            // the request is counted as unreadable, so a dead area doesn't hold the test up.
            var sector = new byte[sectorSize];
            long failed = 0;
            int unbroken = 0;
            // A stop ends the retry early, and the rest of the request is not counted.
            for (long p = pos; p < pos + n && !Stop; p += sectorSize)
            {
                // A 1 MiB request with 4096-byte sectors has 256 sectors: after 64 failures in a
                // row, the remaining 192 × 4096 bytes are counted and added as one range.
                if (unbroken >= 64) { failed += (pos + n) - p; ByteRange.Append(bad, p, (pos + n) - p); break; }
                try { source.Read(p, sector, sectorSize); unbroken = 0; }
                catch (RescueReadException ex)
                {
                    if (!ex.IsDamage) throw;
                    failed += sectorSize;
                    unbroken++;
                    ByteRange.Append(bad, p, sectorSize);
                }
            }
            return failed;
        }

        // ------------------------------------------------------------- Write test

        /// <summary>
        /// Writes files filled with a pattern, closes them, reads them back, compares, and deletes them.
        ///
        /// Then compares the drive's health estimate with what it was before the test.
        /// </summary>
        void WriteTest(DriveTestRecord record, Counters before)
        {
            string folder = o.WriteFolder;

            // Files of 256 MiB each, written and read in 1 MiB blocks, 256 blocks per file.
            long fileBytes = 256L << 20;
            // Rounded up to whole files, at least one: 1 GiB gives 4 files and 300 MiB gives 2, so
            // up to 256 MiB more than asked can be written.
            int files = (int)Math.Max(1, ((o.WriteBytes) + fileBytes - 1) / fileBytes);

            var pattern = new byte[1 << 20];
            var check = new byte[1 << 20];
            long written = 0, todo = (long)files * fileBytes;
            long mismatchBytes = 0, unreadable = 0;

            var clock = Stopwatch.StartNew();
            Set(3, "Writing test files", folder, 0);

            // A leftover link under the test folder is not ours to follow; Delete does not follow links,
            // but Directory.Exists does.
            if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            {
                record.Steps.Add("Write test: skipped, because " + folder + " is a link to another place. Delete it, then test again.");
                return;
            }

            // Remembered so that cleanup removes the folder itself only when this test created it
            // or it ends up empty.
            var createdFolder = !Directory.Exists(folder);
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "README.txt"),
                    "Test files written by Keepwell's drive test. They are deleted when the test ends; if a test was interrupted, you can delete this folder.\r\n");

                for (int f = 0; f < files && !Stop; f++)
                {
                    string path = Path.Combine(folder, "test-" + f.ToString("D4", CultureInfo.InvariantCulture) + ".bin");
                    // WriteThrough and Flush(true) push each file past the write caches before it
                    // is closed, so the read-back does not just see data still waiting to be
                    // written.
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        for (long block = 0; block < fileBytes >> 20 && !Stop; block++)
                        {
                            // Each block's pattern is generated again from the file and block
                            // index; nothing written is kept in memory.
                            Pattern(f, block, pattern);
                            fs.Write(pattern, 0, 1 << 20);
                            written += 1 << 20;
                            if (block % 16 == 0)
                                Set(3, "Writing test files", Fmt.Capacity(written) + " of " + Fmt.Capacity(todo) + " written",
                                    0.5 * written / todo);
                        }
                        fs.Flush(true);
                    }
                }

                // Read everything back and compare it with the pattern that was written.
                long readBack = 0;
                for (int f = 0; f < files && !Stop; f++)
                {
                    string path = Path.Combine(folder, "test-" + f.ToString("D4", CultureInfo.InvariantCulture) + ".bin");
                    // A missing file ends the read-back there; blocks that were not read count as
                    // neither mismatched nor unreadable.
                    if (!File.Exists(path)) break;

                    using (var source = BlockSource.OpenFile(RescueJob.LongPath(path)))
                    {
                        for (long block = 0; block < fileBytes >> 20 && !Stop; block++)
                        {
                            try
                            {
                                int valid = source.Read(block << 20, check, 1 << 20);
                                // Pattern must run for this file and block before Same, because
                                // Same compares against the words array that Pattern fills.
                                Pattern(f, block, pattern);
                                // A short read means the file is not as long as it was written.
                                if (valid != (1 << 20)) { mismatchBytes += (1 << 20) - valid; }
                                else if (!Same(check, pattern)) mismatchBytes += (1 << 20);
                            }
                            catch (RescueReadException ex)
                            {
                                if (!ex.IsDamage) throw;
                                // A damaged block counts as 1 MiB unreadable, and the read-back
                                // goes on with the next block.
                                unreadable += (1 << 20);
                            }
                            readBack += 1 << 20;
                            if (block % 16 == 0)
                                Set(3, "Reading the test files back", Fmt.Capacity(readBack) + " of " + Fmt.Capacity(todo) + " checked",
                                    0.5 + 0.5 * readBack / todo);
                        }
                    }
                }
            }
            finally
            {
                Set(3, "Deleting the test files", folder, 1);
                try
                {
                    // The test only deletes what it wrote, and never follows a link: whatever the folder contains
                    // beyond that is not the test's to remove.
                    if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0)
                    {
                        // Only test-*.bin and README.txt are candidates, and each is deleted only
                        // if it is not itself a link.
                        var ours = Directory.GetFiles(folder, "test-*.bin")
                            .Concat(new[] { Path.Combine(folder, "README.txt") });
                        foreach (var file in ours)
                            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                                File.Delete(file);

                        // A non-recursive delete: if anything else is still inside, it throws, and
                        // the catch below logs it and adds a step.
                        if (createdFolder || !Directory.EnumerateFileSystemEntries(folder).Any())
                            Directory.Delete(folder, false);
                    }
                }
                catch (Exception ex) { AppLog.Write("Could not delete the test files in " + folder + ": " + ex.Message);
                    record.Steps.Add("The test files couldn't all be deleted; delete the folder " + folder + " yourself."); }
            }

            // After a stop only a step is added: no part and no health comparison.
            if (Stop)
            {
                record.Steps.Add("Write test: stopped after writing " + Fmt.Capacity(written) + ". The test files were deleted.");
                return;
            }

            parts.Add("write test of " + Fmt.Capacity(written));
            var sb = new StringBuilder("Write test: wrote " + Fmt.Capacity(written) + " of test files, read them back and deleted them ("
                + Fmt.Elapsed(clock.Elapsed.TotalSeconds) + ").");
            if (mismatchBytes > 0 || unreadable > 0)
            {
                sb.Append(mismatchBytes > 0 ? " Some of the data came back DIFFERENT from what was written." : "");
                sb.Append(unreadable > 0 ? " Some of it could NOT be read back." : "");
                // Mismatched data decides the wording when data both came back changed and could
                // not be read.
                replace.Add(mismatchBytes > 0
                    ? "The drive returned different data from what was written to it: it can't be trusted with files"
                    : "Data just written to the drive couldn't be read back");
            }
            else sb.Append(" Every byte came back as written.");
            record.Steps.Add(sb.ToString());

            // Read right after the files were deleted, so any health change caused by these writes
            // shows up here.
            var after = Counters.Read(d);
            if (before.Used.HasValue && after.Used.HasValue)
            {
                int drop = after.Used.Value - before.Used.Value;
                // What it should have cost, for perspective: the drive's own record of what its rating measures.
                double expected = before.Written.HasValue && before.Written.Value > 0
                    ? written * (before.Used.Value + 0.5) / before.Written.Value : 0;
                // Expected wear scales the points used so far, plus half a point, by the share of
                // lifetime writes this test added, e.g. 10 points over 5e13 bytes written, with
                // 1e9 bytes written now, gives 1e9 × 10.5 / 5e13 ≈ 0.0002, which is under 0.01.
                string note = expected <= 0 ? "" : expected < 0.01
                    ? " (far less than 1 point was to be expected)"
                    : " (about " + expected.ToString("0.##", CultureInfo.CurrentCulture) + " points were to be expected)";

                // Health is shown as 100 minus Used; a drop of zero or less reads as normal wear.
                if (drop <= 0)
                    record.Steps.Add("Health stayed at " + (100 - after.Used.Value) + "% while the test wrote" + note + ": the drive wears normally.");
                else if (drop == 1 && expected < 0.5)
                {
                    // A one-point drop with under half a point expected is only a caution; with
                    // more expected it falls to the plain report below.
                    record.Steps.Add("Health fell 1 point while the test wrote" + note + ".");
                    caution.Add("Health fell 1 point during the write test. That can happen when it was about to drop anyway; "
                        + "test again in a few days, and replace the drive if it drops again");
                }
                else if (drop > 1 && expected < drop / 2.0)
                {
                    // More than one point with under half of it expected is a replace finding,
                    // e.g. a drop of 3 with 1 expected (1 < 1.5); a drop of 3 with 2 expected gets
                    // the plain report below.
                    record.Steps.Add("Health fell " + drop + " points while the test wrote" + note + ".");
                    replace.Add("Health fell " + drop + " points while the test wrote only " + Fmt.Capacity(written)
                        + ": the drive wears far faster than it should");
                }
                else
                    record.Steps.Add("Health went from " + (100 - before.Used.Value) + "% to " + (100 - after.Used.Value) + "%" + note + ".");
            }
        }

        /// <summary>
        /// 1 &lt;&lt; 17 ulongs make 1 MiB, the size of one block; Pattern fills this array and
        /// Same compares against it.
        /// </summary>
        readonly ulong[] words = new ulong[1 << 17];
        readonly ulong[] readWords = new ulong[1 << 17];

        /// <summary>
        /// The pattern depends on which file and where in it, so a block written to the wrong place is caught as well
        /// as one that came back changed.
        /// </summary>
        void Pattern(int file, long block, byte[] buffer)
        {
            // The seed comes from the file and block index; the final OR makes it odd and so never
            // zero, a state that an xorshift generator never leaves.
            ulong x = ((ulong)(file + 1) * 11400714819323198485UL) ^ (ulong)((block + 1) * -4658895280553007687L) | 1;
            for (int i = 0; i < words.Length; i++)
            {
                // Shifts of 13, 7 and 17 give one 64-bit word per round.
                x ^= x << 13;
                x ^= x >> 7;
                x ^= x << 17;
                words[i] = x;
            }
            // The words' bytes, in memory order, fill the 1 MiB buffer.
            Buffer.BlockCopy(words, 0, buffer, 0, buffer.Length);
        }

        /// <summary>True when the bytes read back from the disk are the pattern it was told to write.</summary>
        bool Same(byte[] read, byte[] expected)
        {
            // Converts the bytes read into words for a word-by-word comparison.
            Buffer.BlockCopy(read, 0, readWords, 0, read.Length);
            for (int i = 0; i < words.Length; i++)
                if (readWords[i] != words[i]) return false;
            return true;
        }

        /// <summary>
        /// Adds findings from counter changes between the start and the end of the test. Lifted
        /// comparisons on nullable counters are false when either side is missing, so a counter the
        /// drive doesn't report adds nothing.
        /// </summary>
        void Compare(DriveTestRecord record, Counters before, Counters after)
        {
            var notes = new List<string>();

            if (before.MediaErrors.HasValue && after.MediaErrors > before.MediaErrors)
                replace.Add("The drive recorded " + Fmt.Num(after.MediaErrors - before.MediaErrors) + " new read error(s) during the test");

            // Only a warning that appeared during the test counts; one already present before is
            // left out.
            if ((after.CriticalWarning ?? 0) > 0 && (before.CriticalWarning ?? 0) == 0)
                replace.Add("The drive raised a critical warning during the test");

            // Spare below its threshold is a replace finding whatever it was before; otherwise a
            // drop is only a note.
            if (after.Spare.HasValue && after.SpareThreshold.HasValue && after.Spare < after.SpareThreshold)
                replace.Add("The drive's spare capacity is below its safe minimum");
            else if (before.Spare.HasValue && after.Spare < before.Spare)
                notes.Add("spare capacity went from " + before.Spare + "% to " + after.Spare + "%");

            // A test that wrote nothing should not move the health estimate.
            if (o.WriteBytes == 0 && before.Used.HasValue && after.Used > before.Used)
            {
                int fell = after.Used.Value - before.Used.Value;
                if (fell > 1) replace.Add("Health fell " + fell + " points during a test that hardly wrote anything");
                else caution.Add("Health fell 1 point during the test, which hardly wrote anything. "
                    + "Test again in a few days, and replace the drive if it drops again");
            }

            // A missing earlier value compares as 0 here, so any pending or uncorrectable sectors
            // found after the test count as new.
            if (after.Pending > (before.Pending ?? 0) || after.Uncorrectable > (before.Uncorrectable ?? 0))
                replace.Add("The drive found new sectors it can't read during the test");
            if (after.Reallocated > (before.Reallocated ?? 0))
                caution.Add("The drive replaced " + Fmt.Num(after.Reallocated - (before.Reallocated ?? 0)) + " more sector(s) with spares during the test");

            // The lists are shared with earlier phases, so any earlier finding also turns this
            // line into "see below"; notes alone are listed here.
            record.Steps.Add("The drive's own counters: " + (replace.Count == 0 && notes.Count == 0 && caution.Count == 0 ? "no new errors during the test."
                : notes.Count > 0 ? string.Join("; ", notes.ToArray()) + "." : "see below."));
        }

        /// <summary>
        /// Verdict order: any replace finding wins; then no checked part means incomplete; then
        /// caution or history means keep but not as the only copy; otherwise keep. A stop
        /// afterwards turns the two keep verdicts into incomplete.
        /// </summary>
        void Decide(DriveTestRecord record)
        {
            record.Parts = string.Join(", ", parts.ToArray());

            // What the monitor had already seen of this drive, for the record.
            record.Problems.AddRange(replace.Select(p => p + "."));
            var history = new List<string>();
            if (d.Trend != null && d.Trend.Episode != null)
                history.Add("its history shows health falling " + Assessment.Points(d.Trend.Episode.Points)
                    + " " + Assessment.When(d.Trend.Episode) + " without matching writes");
            // The earlier risk rating is mentioned only when no falling-health episode was, so the
            // record gives one of the two.
            if (d.Risk != null && d.Risk.Level >= Level.Warning && history.Count == 0)
                history.Add("the monitor rated its data-loss risk " + d.Risk.Label.ToLowerInvariant() + " before the test ("
                    + d.Risk.Summary + ")");
            // The lifetime count from the snapshot, not the counters read for this test.
            if (d.Nvme != null && d.Nvme.MediaErrors > 0)
                history.Add("it has recorded " + Fmt.Num(d.Nvme.MediaErrors) + " read error(s) in its life");
            if ((d.Reallocated ?? 0) > 0)
                history.Add(Fmt.Num((double)d.Reallocated) + " of its sectors were replaced with spares before the test");

            if (replace.Count > 0)
            {
                record.Verdict = TestVerdict.Replace;
                record.Headline = "Replace this drive";
                record.Advice = "Copy everything important off it now (Rescue data), then replace it. "
                    + "Don't use it for backups or for files you can't replace.";
            }
            else if (parts.Count == 0)
            {
                record.Verdict = TestVerdict.Incomplete;
                record.Headline = Stop ? "The test was stopped" : "The test couldn't check the drive";
                record.Advice = "Nothing was concluded. Run the test again when you can let it finish.";
            }
            else if (caution.Count > 0 || history.Count > 0)
            {
                record.Verdict = TestVerdict.KeepNotOnly;
                // Caution findings and history reach Problems only in this branch; under a replace
                // verdict they are left out.
                record.Problems.AddRange(caution.Select(p => p + "."));
                if (history.Count > 0)
                    record.Problems.Add("The test passed, but " + string.Join("; ", history.ToArray()) + ".");
                record.Headline = "Keep it, but not as the only copy of anything";
                record.Advice = "The drive works now, but it has given reasons for caution. Use it for a second copy, or "
                    + "for files you can replace, and keep your backups somewhere else. The monitor keeps watching it; "
                    + "test it again in a month, or at once if it warns you.";
            }
            else
            {
                record.Verdict = TestVerdict.Keep;
                record.Headline = "Keep using it";
                record.Advice = "The drive passed every part of the test. Keep your backups up to date anyway: "
                    + "no test can predict a sudden failure, for example of the controller or the power circuit.";
            }

            // A stop demotes both keep verdicts; a replace finding made before the stop still
            // stands.
            if (Stop && record.Verdict != TestVerdict.Incomplete && record.Verdict != TestVerdict.Replace)
            {
                record.Verdict = TestVerdict.Incomplete;
                record.Headline = "The test was stopped before the end";
                record.Advice = "What ran found no fault, but the test didn't finish. Run it again when you can let it finish.";
            }
        }

        // ------------------------------------------------------------- Counters

        /// <summary>The drive's own record of how it has been working, the health estimate among them.</summary>
        public class Counters
        {
            /// <summary>
            /// Percentage used; the health shown is 100 minus this.
            /// </summary>
            public int? Used;
            public int? Spare;
            public int? SpareThreshold;
            public int? CriticalWarning;
            public double? MediaErrors;
            /// <summary>
            /// Lifetime bytes written, used by the write test's expected-wear estimate.
            /// </summary>
            public double? Written;
            /// <summary>
            /// Raw values of ATA attributes 5, 197 and 198, in the order of these three fields.
            /// </summary>
            public long? Reallocated;
            public long? Pending;
            public long? Uncorrectable;

            /// <summary>
            /// Fills the NVMe fields from the health log when the drive has NVMe data and a number,
            /// otherwise the ATA fields from WMI. Every field it can't read stays null, and an
            /// exception is logged and leaves a partial result.
            /// </summary>
            public static Counters Read(DriveSnapshot d)
            {
                var c = new Counters();
                try
                {
                    if (d.Nvme != null && d.Number.HasValue)
                    {
                        byte[] log = Native.GetNvmeHealthLog(d.Number.Value);
                        // No log leaves every field null, so each before-and-after comparison that
                        // uses them is skipped.
                        if (log == null) return c;
                        NvmeHealth h = Collector.ParseNvmeHealth(log);
                        c.Used = h.PercentageUsed; c.Spare = h.AvailableSpare; c.SpareThreshold = h.AvailableSpareThreshold;
                        c.CriticalWarning = h.CriticalWarning; c.MediaErrors = h.MediaErrors; c.Written = h.DataWrittenBytes;
                    }
                    else if (d.PnpId.Length > 0)
                    {
                        foreach (ManagementObject mo in Wmi.Query("root\\wmi",
                            "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData", null))
                        {
                            // When several instances match, the values of the last one stay.
                            if (!Wmi.Str(mo, "InstanceName").StartsWith(d.PnpId, StringComparison.OrdinalIgnoreCase)) continue;
                            var block = Wmi.Raw(mo, "VendorSpecific") as byte[];
                            if (block == null) continue;
                            var attributes = Collector.ParseAtaSmart(block, null);
                            Func<int, long?> raw = delegate(int id) {
                                SmartAttribute a = attributes.FirstOrDefault(x => x.Id == id);
                                // A missing attribute gives null.
                                return a == null ? (long?)null : a.Raw;
                            };
                            c.Reallocated = raw(5); c.Pending = raw(197); c.Uncorrectable = raw(198);
                        }
                    }
                }
                catch (Exception ex) { AppLog.Write("Could not read the drive's counters for the test: " + ex.Message); }
                return c;
            }
        }
    }
}
