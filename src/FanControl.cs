using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Microsoft.Win32;

namespace StorageHealthMonitor
{
    /// <summary>One fan BIOS setting: its current value and its range.</summary>
    public class FanSetting
    {
        public string Name = "";
        public string Current = "";           // "Enable", "25%", ...
        /// <summary>
        /// Null when Current is not a number; the panel then starts at Min.
        /// </summary>
        public int? Value;                    // the same speed in percent, when the value is numeric
        public int? Min;
        public int? Max;
        public string[] Choices = new string[0]; // acceptable values for a setting whose format isn't numeric
        public bool ReadOnly;
    }

    /// <summary>A fan speed setting: preset speeds, a slider for the lowest fan speed within the setting's range, and Apply.</summary>
    public class FanSpeedPanel : TableLayoutPanel
    {
        public event Action<int> ApplyRequested;             // the slider value to write
        public event EventHandler DefaultRequested;           // back to the machine's own behaviour
        public event EventHandler RestartRequested;           // ask Windows to restart (saved fan settings are ignored until then)
        /// <summary>
        /// The lowest value in range counts as the machine's automatic behaviour.
        /// </summary>
        public int DefaultValue { get { return min; } }
        public FanSetting Setting { get { return setting; } }

        private readonly FanSetting setting;
        private readonly TrackBar slider;
        private readonly Label value, live, status;
        private readonly Button apply, restart, reset;
        private readonly ToolTip tip = new ToolTip();
        private static readonly int[] PresetValues = { 25, 50, 100 };
        private static readonly string[] PresetNames = { "Balanced", "Cool", "Maximum" };
        private readonly int min;
        private readonly int max;
        private int effective;            // the value now in effect

        public FanSpeedPanel(FanSetting setting, Func<int, int> S)
        {
            this.setting = setting;
            min = setting.Min ?? 0;
            // Max is always at least Min + 1, so the slider range is never empty: Min 30 with no
            // Max gives 30..100, Min 100 with Max 100 gives 100..101.
            max = Math.Max(min + 1, setting.Max ?? 100);
            // The starting value is kept within range so the slider can take it.
            effective = Clamp(setting.Value ?? min, min, max);

            ColumnCount = 3;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Margin = new Padding(0, S(4), 0, S(4));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(420)));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            BackColor = Color.White;

            live = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(S(3), S(5), S(3), S(2)), UseMnemonic = false,
                Text = "Reading the fan..." };
            Controls.Add(live, 1, 0);
            SetColumnSpan(live, 2);

            // Ways to set it, as clickable buttons rather than type-in boxes: preset speeds, or back to the machine's own behaviour.
            var presetRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, S(6), 0, S(2)) };
            reset = new FluentButton("Default (automatic)", ButtonKind.Secondary, "\uE777") { Margin = new Padding(0, 0, S(14), 0) };
            reset.Click += (s, e) => { if (DefaultRequested != null) DefaultRequested(this, EventArgs.Empty); };
            tip.SetToolTip(reset, "Back to the computer's own automatic fan control: no raised minimum speed (" + min + "%).");
            presetRow.Controls.Add(reset);
            for (int i = 0; i < PresetValues.Length; i++)
            {
                // Presets are clamped into the setting's range, so two buttons may show the same
                // speed: with a range of 40..60, Balanced and Cool both show 40% and 50%...
                // Balanced shows 40%, Cool 50%, Maximum 60%.
                int v = Clamp(PresetValues[i], min, max);
                var btn = new FluentButton(PresetNames[i] + "  " + v + "%", ButtonKind.Secondary, "") { Margin = new Padding(0, 0, S(6), 0) };
                // Setting the slider raises ValueChanged and Changed itself; the extra call also
                // covers a preset equal to the current value, which raises no event.
                btn.Click += (s, e) => { slider.Value = v; Changed(); };
                presetRow.Controls.Add(btn);
            }
            Controls.Add(new Label { Text = "Choose", AutoSize = true, ForeColor = Ui.Secondary, Margin = new Padding(0, S(14), S(10), S(3)) }, 0, 1);
            Controls.Add(presetRow, 1, 1);
            SetColumnSpan(presetRow, 2);

            // Or set the level by hand, with the number to the right of the slider, and apply it.
            Controls.Add(new Label { Text = "Lowest fan speed", AutoSize = true, ForeColor = Ui.Secondary, Margin = new Padding(0, S(14), S(10), S(3)) }, 0, 2);
            // Ticks are about a tenth of the range apart, but never less than 1 so a narrow range
            // still works.
            slider = new TrackBar { BackColor = Color.White, Minimum = min, Maximum = max, TickFrequency = Math.Max(1, (max - min) / 10),
                SmallChange = 1, LargeChange = 5, Value = effective, Dock = DockStyle.Fill, Margin = new Padding(0, S(4), 0, 0) };
            slider.ValueChanged += (s, e) => Changed();
            Controls.Add(slider, 1, 2);

            var valueRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(S(6), S(6), 0, 0) };
            value = new Label { AutoSize = true, Font = Ui.BodyLargeStrong, Margin = new Padding(0, S(4), S(12), 0), MinimumSize = new Size(S(56), 0) };
            apply = new FluentButton("Apply", ButtonKind.Primary, "") { Margin = new Padding(0, 0, S(6), 0) };
            apply.Click += (s, e) => { if (ApplyRequested != null) ApplyRequested(slider.Value); };
            restart = new FluentButton("Restart now", ButtonKind.Secondary, "\uE7E8") { Visible = false };
            restart.Click += (s, e) => { if (RestartRequested != null) RestartRequested(this, EventArgs.Empty); };
            valueRow.Controls.AddRange(new Control[] { value, apply, restart });
            Controls.Add(valueRow, 2, 2);

            status = new Label { AutoSize = true, MaximumSize = new Size(S(900), 0), Margin = new Padding(S(3), S(4), S(3), S(2)), UseMnemonic = false };
            Controls.Add(status, 0, 3);
            SetColumnSpan(status, 3);

            // Fills the status, value and button states from the starting value before the panel
            // is shown.
            ShowCurrent(effective);
        }

        private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

        /// <summary>Replaces the "Reading the fan..." line with what is sampled now.</summary>
        public void SetLive(string text) { live.Text = text; }

        /// <summary>The settings now in effect: show them as the baseline, for the next comparison.</summary>
        public void ShowCurrent(int current, string note = null)
        {
            // Values from outside are clamped so assigning the slider below cannot throw.
            current = Clamp(current, min, max);
            // Effective must change before the slider, because Changed compares the slider against
            // it.
            effective = current;
            restart.Visible = false;
            status.Text = (note ?? ("Now " + current + "%" + (current == min ? " (default: automatic)" : "") + ".")) + " " + min +
                "% leaves the fan fully automatic and quietest; higher values keep it spinning faster all the time, for a cooler but " +
                "louder computer. The fan always speeds up further when the computer gets warm.";
            // A note is shown as good news; the plain default text stays muted.
            status.ForeColor = note != null ? Theme.Fg(Level.Good) : Theme.Muted;
            slider.Value = current;
            Changed();
        }

        /// <summary>The saved setting, when it takes hold at the next restart because this computer ignores it while Windows keeps
        /// running: show what is saved, what is running, and ask for a restart.</summary>
        public void ShowPending(int saved, int running, bool watching)
        {
            saved = Clamp(saved, min, max);
            // The saved value becomes the baseline, so Apply stays disabled until the slider moves
            // away from it.
            effective = saved;
            // The restart button is shown only while a saved value waits for a restart;
            // ShowCurrent hides it again.
            restart.Visible = true;
            status.Text = watching
                ? "Saved " + saved + "%. Watching the fan for a minute to see whether this computer applies it right away..."
                : "Saved: " + saved + "% takes effect when the computer restarts (the fan stays at " + running + "% until then).";
            status.ForeColor = Theme.Fg(Level.Info);
            slider.Value = saved;
            Changed();
        }

        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }

        private void Changed()
        {
            value.Text = "+" + slider.Value + "%";
            // Apply is enabled only for a value different from the one in effect, and never for a
            // read-only setting.
            apply.Enabled = slider.Value != effective && !setting.ReadOnly;
            // Reset is disabled while the automatic value is already in effect.
            reset.Enabled = effective != min && !setting.ReadOnly;
        }
    }
}
