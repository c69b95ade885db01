using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using StorageHealthMonitor;
using Xunit;

// The tray app as Program.Main builds it once past its licence check, on a computer that has no
// licence: the main window opens, the first check is refused (monitoring needs a licence), and the
// overview shows the sample machine's drives from a check handed to it as TrayApp hands one.
public class MainWindowTests
{
    public MainWindowTests() { TestEnv.Init(); }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    [Fact]
    public void Main_window_opens_from_TrayApp_and_its_overview_shows_the_sample_drives()
    {
        // Closing the window then exits the app, through the form's ExitRequested and TrayApp.Exit.
        new AppSettings { CloseToTray = false }.Save();
        var errors = new List<Exception>();
        string status = null, headline = null;
        List<DriveCard> cards = null;
        bool exited = false;

        TestEnv.OnUi(() =>
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) => errors.Add(e.Exception);
                // Program.Main loads the license before it builds the tray app.
                Assert.Equal(LicenseStatus.Missing, Licensing.Load());
                var app = new TrayApp(false);
                var started = DateTime.Now;
                var poll = new System.Windows.Forms.Timer { Interval = 200 };
                poll.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    var nav = form == null ? null : All(form).OfType<NavRail>().FirstOrDefault();
                    // TrayApp starts its first check 700 ms after the loop starts.
                    if ((nav == null || !nav.StatusDetail.StartsWith("Not monitoring")) && (DateTime.Now - started).TotalSeconds < 20) return;
                    poll.Stop();
                    if (nav == null) { app.ExitThread(); return; }
                    status = nav.StatusDetail;
                    form.ShowSnapshot(Collector.Collect(CollectorOptions.From(AppSettings.Load())));
                    cards = All(form).OfType<DriveCard>().ToList();
                    headline = All(form).OfType<StatusHero>().Single().Headline;
                    form.Close();
                };
                poll.Start();
                Application.Run(app);
                exited = true;
            }
            catch (Exception e) { errors.Add(e); }
        });
        Assert.Empty(errors);
        Assert.True(exited);

        Assert.Equal("Not monitoring: This computer has no license.", status);
        Assert.Equal(new[] { "Disk 0 (C:)", "Disk 1 (D:)", "Disk 2 (E:)" }, cards.Select(c => c.Drive.ShortName).ToArray());
        Assert.All(cards.Take(2), c => Assert.Equal(Level.Good, c.Drive.Risk.Level));
        Assert.Equal(Level.Critical, cards[2].Drive.Risk.Level);
        Assert.Equal("High risk of losing data on Disk 2 (E:)", headline);
    }
}
