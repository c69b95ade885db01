/*
 * Defines a selectable drive card drawn as a radio option, a folder picker, drive test history
 * storage, and a check of whether a drive can run its own self-test. DriveChoice cards that share
 * a parent act as one radio group: checking one clears the others, and Up or Down moves the choice
 * between usable cards. FolderPicker opens the shell folder dialog through COM and falls back to
 * FolderBrowserDialog when anything in that path throws. TestStore keeps one XML file of
 * DriveTestRecord entries per drive key and rewrites it on each save, holding at most 50 records.
 * TestAbilities.For picks an NVMe, WMI or note-only path from the DriveSnapshot it is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace StorageHealthMonitor
{
/// <summary>
/// A card the owner fills through public fields before layout; PreferredHeight gives the height the
/// card needs at a given width, using the same layout steps that OnPaint draws.
/// </summary>
public class DriveChoice : Control, IHeightForWidth
{
        /// <summary>
        /// Note must stay non-null, because PreferredHeight and OnPaint read its Length to decide
        /// whether a note line is laid out.
        /// </summary>
        public string Path = "", Title = "", Detail = "", Note = "", Glyph = "";
        /// <summary>
        /// A null or empty ChipText hides the pill and reserves no width for it; a non-null Warning
        /// draws the note in a warning-or-worse colour.
        /// </summary>
        public string ChipText, Warning;
        public Level ChipLevel = Level.Info;
        public bool Usable, IsCustom;
        /// <summary>
        /// When a card is usable, has no Warning and has Rank 0, its note is drawn in the Good
        /// colour.
        /// </summary>
        public int Rank;
        public long Free;
        bool isChecked, hover;
        public event EventHandler CheckedChanged;
        public DriveChoice()
        {
            // Selectable and TabStop let the card take focus for keyboard use, and double
            // buffering with AllPaintingInWmPaint avoids flicker when hover and focus changes
            // invalidate it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleRole = System.Windows.Forms.AccessibleRole.RadioButton;
        }
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Turning on an unusable card is ignored, and the equality check stops recursion:
                // a sibling that is already false returns at once when it is cleared.
                if (isChecked == value || (value && !Usable)) return;
                isChecked = value;
                // Only turning a card on clears its siblings, and each sibling that was checked
                // raises its own CheckedChanged.
                if (value && Parent != null)
                    foreach (var c in System.Linq.Enumerable.OfType<DriveChoice>(Parent.Controls))
                        if (!ReferenceEquals(c, this)) c.Checked = false;
                Cursor = Usable ? Cursors.Hand : Cursors.Default;
                Invalidate();
                // The event fires after the siblings are cleared, so a handler sees exactly one
                // checked card in the group.
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// The text column starts to the right of the radio (16 + 18) and of the drive chip, which
        /// ends at 48 + 38 = 86.
        /// </summary>
        int TextLeft { get { return Ui.S(100); } }
        /// <summary>
        /// At a scale where Ui.S returns its argument, a width of 500 and a ChipWidth of 60 give
        /// 500 - 100 - 16 - 60 = 324; the width never drops below 120.
        /// </summary>
        int TextWidth(int width) { return Math.Max(Ui.S(120), width - TextLeft - Ui.S(16) - ChipWidth); }
        int ChipWidth
        {
            // The reserve is the text width plus 30, while the drawn pill is the text width plus
            // 18, so 12 pixels of gap remain between the title and the pill.
            get { return String.IsNullOrEmpty(ChipText) ? 0 : Ui.TextWidth(ChipText, Ui.CaptionStrong) + Ui.S(30); }
        }
        public int PreferredHeight(int width)
        {
            int tw = TextWidth(width);
            // The title wraps beside the chip, but the detail line uses tw + ChipWidth because it
            // sits below the pill; the note spans the full text width. These widths must match
            // OnPaint or text gets clipped.
            int h = Ui.S(14) + Ui.TextHeight(Title, Ui.BodyStrong, tw) + Ui.S(2)
                  + Ui.TextHeight(Detail, Ui.Body, tw + ChipWidth)
                  + (Note.Length > 0 ? Ui.S(4) + Ui.TextHeight(Note, Ui.Caption, width - TextLeft - Ui.S(16)) : 0)
                  + Ui.S(14);
            // The 72 minimum keeps the 38-pixel drive chip and its 14-pixel top margin inside the
            // card.
            return Math.Max(Ui.S(72), h);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clearing to the parent's background makes the corners outside the rounded shape
            // blend with whatever holds the card.
            g.Clear(Ui.ParentBack(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset aligns the 1-pixel border with pixel centres, so the
            // antialiased outline stays sharp.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            bool on = Usable;
            // The fill is chosen in priority order: checked, then unusable, then hovered, and
            // otherwise white.
            Ui.FillRound(g, rect, Ui.S(6), isChecked ? Ui.AccentSoft : (!on ? Theme.Surface2 : (hover ? Ui.Hover : Color.White)));
            Ui.DrawRound(g, rect, Ui.S(6), isChecked ? Ui.Accent
                : (on && hover ? Ui.ControlBorderHover : (!on ? Ui.Divider : Ui.ControlBorder)),
                isChecked ? 1.5f : 1f);
            // The focus ring is inset 2 pixels inside the border and is drawn only when Windows
            // says focus cues should show.
            if (Focused && ShowFocusCues)
                Ui.DrawRound(g, new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), Ui.S(5), Ui.Text, 1);
            // The little radio
            float d = Ui.S(18), x = Ui.S(16), y = Ui.S(16) + (Ui.BodyStrong.Height - d) / 2;
            var ring = isChecked ? Ui.Accent : (on ? Ui.ControlUnderline : Ui.Disabled);
            using (var p = new Pen(ring, 1.2f)) g.DrawEllipse(p, x, y, d, d);
            // The checked dot is 10 across and is centred in the 18-pixel ring, offset by (18 -
            // 10) / 2 = 4.
            if (isChecked)
                using (var b = new SolidBrush(Ui.Accent)) g.FillEllipse(b, x + (d - Ui.S(10)) / 2, y + (d - Ui.S(10)) / 2, Ui.S(10), Ui.S(10));
            // The drive
            var chip = new Rectangle(Ui.S(48), Ui.S(14), Ui.S(38), Ui.S(38));
            // A white chip on a checked card stands out against the soft accent fill.
            Ui.FillRound(g, chip, Ui.S(6), isChecked ? Color.White : Theme.Surface2);
            Ui.DrawGlyph(g, Glyph, chip, on ? (isChecked ? Ui.Accent : Ui.Secondary) : Ui.Disabled, Ui.S(20));
            int left = TextLeft, top = Ui.S(14), width = TextWidth(Width);
            int h = Ui.TextHeight(Title, Ui.BodyStrong, width);
            Ui.DrawText(g, Title, Ui.BodyStrong, new Rectangle(left, top, width, h),
                        on ? Ui.Text : Ui.Secondary, TextFormatFlags.WordBreak);
            top += h + Ui.S(2);
            // The detail width adds ChipWidth back, matching PreferredHeight, because the pill
            // only sits beside the title.
            h = Ui.TextHeight(Detail, Ui.Body, width + ChipWidth);
            Ui.DrawText(g, Detail, Ui.Body, new Rectangle(left, top, width + ChipWidth, h),
                        on ? Ui.Secondary : Ui.Tertiary, TextFormatFlags.WordBreak);
            top += h;
            if (Note.Length > 0)
            {
                top += Ui.S(4);
                int nw = Width - left - Ui.S(16);
                // With a Warning, the level is raised to at least Warning, so a ChipLevel of Info
                // is drawn in the Warning colour while any level at or above Warning keeps its own
                // colour.
                Color nc = Warning != null ? Theme.Fg(ChipLevel >= Level.Warning ? ChipLevel : Level.Warning)
                         : (on && Rank == 0 ? Theme.Fg(Level.Good) : Ui.Secondary);
                Ui.DrawText(g, Note, Ui.Caption, new Rectangle(left, top, nw, Ui.TextHeight(Note, Ui.Caption, nw)),
                            nc, TextFormatFlags.WordBreak);
            }
            if (!String.IsNullOrEmpty(ChipText))
            {
                // An unusable card draws its pill in neutral track and secondary colours instead
                // of the level colours.
                Level? lv = on ? ChipLevel : (Level?)null;
                int cw = Ui.TextWidth(ChipText, Ui.CaptionStrong) + Ui.S(18), ch = Ui.CaptionStrong.Height + Ui.S(6);
                // The pill is anchored 14 pixels from the right edge and shares the title's top.
                var pill = new Rectangle(Width - Ui.S(14) - cw, Ui.S(14), cw, ch);
                Ui.FillRound(g, pill, ch / 2f, lv.HasValue ? Theme.Bg(lv.Value) : Theme.Track);
                Ui.DrawText(g, ChipText, Ui.CaptionStrong, pill,
                            lv.HasValue ? Theme.Fg(lv.Value) : Ui.Secondary,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        protected override void OnClick(EventArgs e)
        {
            // Clicking an unusable card neither focuses nor checks it, but the base Click event is
            // still raised.
            if (Usable) { Focus(); Checked = true; }
            base.OnClick(e);
        }
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            var f = FindForm();
            // The first click of a double-click has already checked the card, so pressing the
            // form's accept button acts on this card.
            if (Usable && f != null && f.AcceptButton != null) f.AcceptButton.PerformClick();
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true; Cursor = Usable ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false; Invalidate(); base.OnMouseLeave(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys keyData)
        {
            // Treating Up and Down as input keys routes them to OnKeyDown instead of to the form's
            // own focus navigation.
            if (keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space && Usable) { Checked = true; e.Handled = true; }
            // Up and Down move to the card above or below that can be chosen, as in a radio group.
            if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && Parent != null)
            {
                // The current card stays in the list even when unusable, so IndexOf finds it;
                // order follows the parent's Controls collection. At either end nothing moves, but
                // the key is still marked handled.
                var cards = Parent.Controls.OfType<DriveChoice>().Where(c => c.Usable || c == this).ToList();
                int i = cards.IndexOf(this) + (e.KeyCode == Keys.Down ? 1 : -1);
                if (i >= 0 && i < cards.Count) { cards[i].Focus(); cards[i].Checked = true; }
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
}
public static partial class FolderPicker
{
    /// <summary>
    /// These flags are OR'd onto the dialog's current options, so its defaults are kept while it is
    /// switched to choosing existing file-system folders.
    /// </summary>
    const uint FosPickFolders = 0x00000020, FosForceFileSystem = 0x00000040, FosNoChangeDir = 0x00000008, FosPathMustExist = 0x00000800;
    /// <summary>
    /// Passed to GetDisplayName to get the chosen item as a file-system path.
    /// </summary>
    const uint SigdnFileSysPath = 0x80058000;
    /// <summary>
    /// COM calls through these interfaces go by method position, so the declaration order must stay
    /// exactly as it is; reordering or removing a method would call the wrong slot.
    /// </summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileDialog
    {
        /// <summary>
        /// PreserveSig makes Show return its HRESULT instead of throwing, so a cancelled dialog
        /// comes back as a nonzero value.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint count, IntPtr filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int where);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
    }
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
    /// <summary>
    /// With PreserveSig false, a failing HRESULT becomes an exception, which the surrounding catch
    /// swallows.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bindContext,
                                                   [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    /// <summary>
    /// Returns the chosen folder's path, or null when the user cancels either dialog.
    /// </summary>
    public static string Pick(IWin32Window owner, string title, string okLabel, string start)
    {
        IFileDialog dialog = null;
        try
        {
            dialog = (IFileDialog)new FileOpenDialogCoClass();
            // Reading the options first lets the new flags be added without dropping the defaults.
            uint opts; dialog.GetOptions(out opts);
            dialog.SetOptions(opts | FosPickFolders | FosForceFileSystem | FosNoChangeDir | FosPathMustExist);
            dialog.SetTitle(title);
            if (!String.IsNullOrEmpty(okLabel)) dialog.SetOkButtonLabel(okLabel);
            // The start folder is applied only when it exists; if the shell item can't be made,
            // the dialog simply opens at its default folder.
            if (!String.IsNullOrEmpty(start) && Directory.Exists(start))
            {
                try
                {
                    IShellItem folder; Guid iid = typeof(IShellItem).GUID;
                    SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out folder);
                    dialog.SetFolder(folder);
                }
                catch (Exception) { }
            }
            // Any nonzero result, including cancel, returns null before GetResult is called; a
            // null owner opens the dialog without a parent window.
            if (dialog.Show(owner == null ? IntPtr.Zero : owner.Handle) != 0) return null;
            IShellItem result; dialog.GetResult(out result);
            string p; result.GetDisplayName(SigdnFileSysPath, out p);
            return p;
        }
        catch (Exception ex)
        {
            // Any exception, including failure to create the COM object, falls back to the older
            // folder tree with the same title and start folder.
            AppLog.Write("The folder picker failed, using the folder tree: " + ex.Message);
            using (var f = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true, SelectedPath = start ?? "" })
                return f.ShowDialog(owner) == DialogResult.OK ? f.SelectedPath : null;
        }
        finally
        {
            // The finally block runs after every return, including the fallback one, and releases
            // the dialog's COM reference whenever one was created.
            if (dialog != null) Marshal.ReleaseComObject(dialog);
        }
    }
}
/// <summary>
/// XmlSerializer writes the public fields, and it skips the get-only properties Passed and Short,
/// so those are recomputed after loading.
/// </summary>
public class DriveTestRecord
{
    public DateTime Time;
    public string Key = "", Title = "", Parts = "";
    public TestVerdict Verdict;
    public string Headline = "", Advice = "";
    public List<string> Steps = new List<string>(), Problems = new List<string>();
    public bool Scheduled;
    /// <summary>
    /// A caution still counts as passing.
    /// </summary>
    public bool Passed { get { return Verdict == TestVerdict.Keep || Verdict == TestVerdict.KeepNotOnly; } }
    public static string VerdictLabel(TestVerdict v)
    {
        switch (v)
        {
            case TestVerdict.Keep:        return "passed";
            case TestVerdict.KeepNotOnly: return "passed, with a caution";
            case TestVerdict.Replace:     return "found problems";
            // Every verdict other than the three listed, including an unfinished run, reads as
            // "didn't finish".
            default:                      return "didn't finish";
        }
    }
    public string Short
    {
        // The invariant culture keeps English month names whatever the machine's language; Parts
        // appears in parentheses only when it is non-empty.
        get { return Time.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + ": " + VerdictLabel(Verdict) + (Parts.Length > 0 ? " (" + Parts + ")" : ""); }
    }
}
public static class TestStore
{
    public static string Folder { get { return Path.Combine(MachinePaths.Root, "Tests"); } }
    static string FileFor(string key)
    {
        var name = new System.Text.StringBuilder();
        // Any character other than a letter, digit, '-' or '_' becomes '_', so a key such as "disk
        // 0:" is stored as "disk_0_.xml".
        foreach (char c in key) name.Append(Char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return Path.Combine(Folder, name + ".xml");
    }
    /// <summary>
    /// A missing file yields an empty list, and so does any read or parse error, which is logged
    /// instead of thrown; FileShare.ReadWrite lets the read proceed while another handle has the
    /// file open for writing.
    /// </summary>
    public static List<DriveTestRecord> Load(string key)
    {
        try
        {
            string f = FileFor(key);
            if (!File.Exists(f)) return new List<DriveTestRecord>();
            using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return (List<DriveTestRecord>)new System.Xml.Serialization.XmlSerializer(typeof(List<DriveTestRecord>)).Deserialize(s);
        }
        catch (Exception ex) { AppLog.Write("Could not read the drive tests of " + key + ": " + ex.Message); return new List<DriveTestRecord>(); }
    }
    public static DriveTestRecord Latest(string key)
    {
        if (String.IsNullOrEmpty(key)) return null;
        // Returns null for an empty key or when no records exist; otherwise the record with the
        // latest Time.
        return System.Linq.Enumerable.FirstOrDefault(Load(key).OrderByDescending(r => r.Time));
    }
    public static void Save(DriveTestRecord record)
    {
        try
        {
            Directory.CreateDirectory(MachinePaths.Root);
            Secure.CreateShared(Folder);
            var all = Load(record.Key);
            all.Add(record);
            // The newest 50 are kept and then written back oldest first: with 50 stored plus the
            // new record, the oldest of the 51 is dropped.
            all = all.OrderByDescending(r => r.Time).Take(50).OrderBy(r => r.Time).ToList();
            string f = FileFor(record.Key);
            // FileMode.Create truncates the old file, so the whole list is rewritten each time;
            // any failure is logged and the caller goes on.
            using (var s = new FileStream(f, FileMode.Create, FileAccess.Write, FileShare.Read))
                new System.Xml.Serialization.XmlSerializer(typeof(List<DriveTestRecord>)).Serialize(s, all);
        }
        catch (Exception ex) { AppLog.Write("Could not save the drive test: " + ex.Message); }
    }
}
public class DriveTestOptions
{
    public DriveSnapshot Drive;
    /// <summary>
    /// A new instance has the read test on and every other choice off, zero or empty until the
    /// caller sets it.
    /// </summary>
    public bool ReadTest = true, WholeSurface;
    public string WriteFolder = "";
    public long WriteBytes;
    public int SelfTest;
    public bool Scheduled;
}
public class TestAbilities
{
    public bool SelfTest;
    /// <summary>
    /// ShortMinutes defaults to 2, and ExtendedMinutes stays 0 when no length is found.
    /// </summary>
    public int ShortMinutes = 2, ExtendedMinutes;
    public string SelfTestNote = "";
    /// <summary>
    /// Checks run in a fixed order: virtual or unnumbered disks first, then NVMe, then drives with
    /// SMART data, and otherwise a note chosen by bus type.
    /// </summary>
    public static TestAbilities For(DriveSnapshot d)
    {
        var a = new TestAbilities();
        if (d.IsVirtual || !d.Number.HasValue) { a.SelfTestNote = "A virtual disk has no self-test of its own."; return a; }
        if (d.Nvme != null)
        {
            // A null identify buffer, or a clear 0x10 bit in the 16-bit value at byte 256, means
            // no self-test; on the NVMe path ShortMinutes keeps its default of 2.
            byte[] id = Native.GetNvmeIdentifyController(d.Number.Value);
            if (id != null && (BitConverter.ToUInt16(id, 256) & 0x10) != 0)
            {
                a.SelfTest = true;
                // The 16-bit value at byte 316 becomes the extended length, raised to at least 1,
                // so a stored 0 gives 1 minute.
                a.ExtendedMinutes = Math.Max(1, (int)BitConverter.ToUInt16(id, 316));
            }
            else a.SelfTestNote = "This drive doesn't have a self-test.";
            return a;
        }
        // Drives with SMART data and a PnpId are taken as able to self-test even when no WMI row
        // matches, in which case ExtendedMinutes stays 0.
        if (d.Smart.Count > 0 && d.PnpId.Length > 0)
        {
            a.SelfTest = true;
            foreach (var o in Wmi.Query("root\\wmi", "SELECT InstanceName, ShortPollTimeInMinutes, ExtendedPollTimeInMinutes FROM MSStorageDriver_ATAPISmartData", null))
                if (Wmi.Str(o, "InstanceName").StartsWith(d.PnpId, StringComparison.OrdinalIgnoreCase))
                {
                    // Rows match on a case-insensitive InstanceName prefix, and when several
                    // match, the last one wins; a missing short time gives 2 and a missing
                    // extended time gives 0, which Math.Max raises to 1.
                    a.ShortMinutes    = Math.Max(1, Wmi.Int(o, "ShortPollTimeInMinutes") ?? 2);
                    a.ExtendedMinutes = Math.Max(1, Wmi.Int(o, "ExtendedPollTimeInMinutes") ?? 0);
                }
            return a;
        }
        // The bus type must equal "USB" exactly to get the adapter note.
        a.SelfTestNote = d.BusType == "USB"
            ? "Drives behind a USB adapter usually can't be sent a self-test."
            : "Windows doesn't let programs start a self-test on this drive.";
        return a;
    }
}
}
