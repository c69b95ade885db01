/*
 * Opens the setup, activation, settings and destination windows on TestEnv's UI thread and drives
 * them like a user. Drive shows a window with ShowDialog while a 100 ms timer runs the steps in
 * turn, each until it returns true, then closes every open form and rethrows the first error.
 * Clicks that open modal windows are posted with BeginInvoke so the timer keeps running. PostTo
 * sends async continuations to a pump control on the same thread. The licence tests share one
 * RefusingServer and check that its refusal is shown and that no licence gets stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using StorageHealthMonitor;
using Xunit;

// The setup, activation, settings and destination windows, opened as their callers open them and
// driven like a user. The licence server is the stand-in, which refuses everything: nothing here
// ever makes a licence.
public class WindowTests : IClassFixture<RefusingServer>
{
    readonly RefusingServer server;

    /// <summary>
    /// xUnit makes one RefusingServer for the whole class and passes it to each test instance.
    /// </summary>
    public WindowTests(RefusingServer server) { TestEnv.Init(); this.server = server; }

    // Points Licensing at the licence server stand-in, then loads the licence as Program does at
    // start: there is none.
    void StartServer()
    {
        // The variable is set before Licensing.Load so that activation talks to this server.
        Environment.SetEnvironmentVariable("SHM_LICENSE_SERVER", server.Url);
        Assert.Equal(LicenseStatus.Missing, Licensing.Load());
    }

    // Opens the window with ShowDialog on the tests' UI thread, as the program does on its UI thread,
    // and runs the steps from a timer in turn, each until it returns true (a step that does something
    // modal posts it with BeginInvoke, so the timer keeps ticking). Then every window still open is
    // closed. Returns what ShowDialog returned.
    static DialogResult Drive(Func<Form> open, params Func<Form, bool>[] steps)
    {
        // Only the first exception is kept, whether it comes from a step, the timer or ShowDialog.
        Exception error = null;
        DialogResult result = DialogResult.None;
        TestEnv.OnUi(() =>
        {
            // Mono's WindowsFormsSynchronizationContext posts every await's continuation to the
            // first thread of the process that made a control; this thread posts to itself instead.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            try
            {
                // The pump gets its handle before the form, so PostTo can call BeginInvoke on it.
                using (var pump = new Control())
                using (var form = open())
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    pump.CreateControl();
                    SynchronizationContext.SetSynchronizationContext(new PostTo(pump));
                    int step = 0;
                    // Each Drive call gets 30 seconds in all.
                    DateTime until = DateTime.Now.AddSeconds(30);
                    timer.Tick += (s, e) =>
                    {
                        try
                        {
                            if (DateTime.Now > until) throw new TimeoutException("The window never got past step " + step + ".");
                            // A step that returns false is tried again on the next tick. When the
                            // last step returns true, step reaches steps.Length and the code falls
                            // through. For example, with two steps, the first true moves step to
                            // 1, and the second true makes it 2 and stops the timer.
                            if (steps[step](form) && ++step < steps.Length) return;
                            if (step < steps.Length) return;
                        }
                        catch (Exception ex) { error = error ?? ex; }
                        timer.Stop();
                        // Forms are closed newest first, so dialogs close before the window that
                        // opened them and ShowDialog returns.
                        foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close();
                    };
                    // The timer starts only once the form is shown, so the first step sees the
                    // window laid out.
                    form.Shown += (s, e) => timer.Start();
                    result = form.ShowDialog();
                }
            }
            catch (Exception ex) { error = error ?? ex; }
            finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
        });
        // Capture rethrows the error with its original stack trace.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    class PostTo : SynchronizationContext
    {
        readonly Control control;
        public PostTo(Control control) { this.control = control; }
        /// <summary>
        /// Post queues the call through BeginInvoke and returns at once, while Send waits through
        /// Invoke.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { control.BeginInvoke(d, state); }
        public override void Send(SendOrPostCallback d, object state) { control.Invoke(d, state); }
    }

    /// <summary>
    /// All lists the whole control tree, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    /// <summary>
    /// Single throws when no control or more than one has the text, so calling Find alone asserts
    /// that exactly one exists.
    /// </summary>
    static T Find<T>(Control c, string text) where T : Control { return All(c).OfType<T>().Single(x => x.Text == text); }
    static bool Shows(Control c, string text) { return All(c).Any(x => x.Visible && x.Text.Contains(text)); }
    /// <summary>
    /// Open returns the most recently opened form of that type name, or null.
    /// </summary>
    static Form Open(string typeName) { return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == typeName); }
    /// <summary>
    /// Later posts the action so that a click which opens a modal window doesn't block the step.
    /// </summary>
    static void Later(Control c, Action a) { c.BeginInvoke(a); }

    const string Refusal = "it refuses every request";

    [Fact]
    public void First_run_window_offers_the_trial_and_shows_the_servers_refusal()
    {
        StartServer();
        Drive(() => new SetupForm(SetupMode.FirstRun) { ShowInTaskbar = true },
            f =>
            {
                Assert.Equal("Quit", Find<FluentButton>(f, "Quit").Text);
                var trial = Find<ChoiceCard>(f, "Try it free for 14 days");
                Assert.True(trial.Checked);
                // The page's cards sit inside the body's padding, not beyond its right edge.
                Assert.Equal(trial.Parent.Padding.Left, trial.Left);
                Assert.InRange(trial.Right, 0, trial.Parent.ClientSize.Width - trial.Parent.Padding.Right);
                Find<ChoiceCard>(f, "I bought a license");
                Find<ChoiceCard>(f, "I already have an account");
                Find<FluentButton>(f, "Buy a license");
                Assert.False(Find<FluentButton>(f, "Back").Visible);
                // The posted click lets the next step wait for the server's refusal to show.
                Later(f, () => Find<FluentButton>(f, "Next").PerformClick());
                return true;
            },
            f => Shows(f, Refusal));
        Assert.False(Licensing.Licensed);
        Assert.Equal(LicenseStatus.Missing, Licensing.Load());
    }

    [Fact]
    public void Activation_window_from_first_run_refuses_a_well_formed_key()
    {
        StartServer();
        string told = null;
        Drive(() => new SetupForm(SetupMode.FirstRun) { ShowInTaskbar = true },
            f =>
            {
                Later(f, () => Find<FluentButton>(f, "Activate with a license key only, or import a license file (for IT staff, or computers without internet)").PerformClick());
                return true;
            },
            f =>
            {
                Form a = Open("ActivationForm");
                // The step repeats until the activation window exists and is visible.
                if (a == null || !a.Visible) return false;
                Assert.Equal("License - Quarotix", a.Text);
                Assert.Contains(All(a).OfType<NoteBox>(), n => n.Title == "Not activated");
                Find<FluentButton>(a, "Close");
                Find<FluentButton>(a, "Import license file");
                Find<FluentButton>(a, "Copy computer ID");
                var key = All(a).OfType<FluentTextBox>().Single();
                var activate = Find<FluentButton>(a, "Activate");
                // A short key keeps Activate disabled. A full five-group key enables it, even in
                // lower case.
                key.Text = "SHMH-1234";
                Assert.False(activate.Enabled);
                key.Text = "shmh-abcde-12345-fghij-67890";
                Assert.True(activate.Enabled);
                Later(a, () => activate.PerformClick());
                return true;
            },
            f =>
            {
                // Mono's own message box: a form whose message is in a private field.
                Form box = Open("MessageBoxForm");
                if (box == null || !box.Visible) return false;
                // The message box text is read by reflection from its private field.
                told = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                Assert.Equal("Activation", box.Text);
                Later(box, () => box.Close());
                return true;
            },
            f =>
            {
                // The step waits until the message box has gone.
                if (Open("MessageBoxForm") != null) return false;
                Form a = Open("ActivationForm");
                Assert.NotNull(a);
                Assert.True(Find<FluentButton>(a, "Activate").Enabled);
                Later(a, () => a.Close());
                return true;
            },
            // Back on the first-run window's welcome page, which still offers the trial.
            f => Open("ActivationForm") == null && Find<ChoiceCard>(f, "Try it free for 14 days") != null);
        // The message carries the server's refusal text without the "DENIED:" prefix.
        Assert.Contains(Refusal, told);
        Assert.DoesNotContain("DENIED:", told);
        Assert.False(Licensing.Licensed);
        Assert.Equal(LicenseStatus.Missing, Licensing.Load());
    }

    [Fact]
    public void Settings_window_saves_what_is_entered_and_asks_for_a_test_notification()
    {
        var settings = new AppSettings { CheckIntervalMinutes = 30, HealthWarning = 40 };
        int tests = 0;
        var result = Drive(() =>
            {
                var form = new SettingsForm(settings, false);
                form.TestNotificationRequested += (s, e) => tests++;
                return form;
            },
            f =>
            {
                var numbers = All(f).OfType<NumericUpDown>().ToList();
                // The seven number boxes are taken in order. The first two show the 30 and 40
                // given to settings, and the rest show the values shown at load.
                Assert.Equal(7, numbers.Count);
                Assert.Equal(new decimal[] { 30, 40, 10, 70, 55, 10, 24 }, numbers.Select(n => n.Value).ToArray());
                Find<FluentButton>(f, "Cancel");
                Find<FluentButton>(f, "Send a test notification").PerformClick();
                Assert.Equal(1, tests);
                Find<CheckBox>(f, "Start with Windows");
                Find<CheckBox>(f, "Show temperatures in °F").Checked = true;
                // numbers[0] is the check interval and numbers[2] is HealthCritical, as the later
                // asserts show.
                numbers[0].Value = 60;
                numbers[2].Value = 20;
                Assert.Same(Find<FluentButton>(f, "Save"), f.AcceptButton);
                ((IButtonControl)f.AcceptButton).PerformClick();
                return true;
            });
        // Save closes the dialog with OK and writes the entered values into the same settings
        // object.
        Assert.Equal(DialogResult.OK, result);
        Assert.Equal(60, settings.CheckIntervalMinutes);
        Assert.Equal(20, settings.HealthCritical);
        Assert.True(settings.Fahrenheit);
    }

    [Fact]
    public void A_running_step_makes_room_for_the_phase_text_that_comes_after_it_starts()
    {
        TestEnv.OnUi(() =>
        {
            // The protection page's copy card, in its page, as it shows a copy under way.
            using (var form = new Form { Width = 700, Height = 500 })
            {
                var body = new StackPanel { Dock = DockStyle.Fill };
                // The card is added to the page and shown before it starts running, so its layout
                // has to grow afterwards.
                var card = new StepCard(0, "Your copy", "", hide: false);
                body.Controls.Add(card);
                form.Controls.Add(body);
                form.Show();
                card.SetState(StepState.Running);
                card.SetProgress("Copying new and changed files", "1 MB of 2 MB", 0.5);
                // DoEvents lets the layout run before the sizes are read.
                Application.DoEvents();
                Label phase = All(card).OfType<Label>().Single(l => l.Text == "Copying new and changed files");
                Assert.True(phase.Height > 0);
                // The card's height equals PreferredHeight for its width, which shows it grew to
                // fit the phase label.
                Assert.Equal(card.PreferredHeight(card.Width), card.Height);
            }
        });
    }

    [Fact]
    public void Destination_window_offers_the_drives_and_gives_the_folder_for_the_copy()
    {
        DestinationForm form = null;
        var result = Drive(() => form = new DestinationForm(new List<string> { "/home" }, "", null),
            f =>
            {
                var cards = All(f).OfType<DriveChoice>().ToList();
                Assert.NotEmpty(cards);
                // Exactly one drive card is chosen when the window opens, and it must be usable.
                var chosen = cards.Single(c => c.Checked);
                Assert.True(chosen.Usable);
                Find<FluentButton>(f, "Choose a folder...");
                Find<FluentButton>(f, "Cancel");
                var ok = Find<FluentButton>(f, "Keep the copy here");
                Assert.True(ok.Enabled);
                Assert.Same(ok, f.AcceptButton);
                ((IButtonControl)f.AcceptButton).PerformClick();
                // Chosen is the backup folder for the chosen drive's path.
                Assert.Equal(Protection.BackupFolderFor(chosen.Path), form.Chosen);
                return true;
            });
        Assert.Equal(DialogResult.OK, result);
        Assert.EndsWith(Protection.FolderName, form.Chosen);
    }
}
