/*
 * Provides four WinForms pieces: Segmented, a row of equal-width cards that acts as a radio group;
 * StepCard, a rounded white panel with a badge, a title, chips, stacked child content and a
 * progress block while running; Pill, a small rounded status label; and NavItem, a plain data
 * holder. Segmented and StepCard both report height through IHeightForWidth.PreferredHeight.
 * StepCard asks any content child that implements it for its height, so a Segmented placed in a
 * card gets its wrapped height. Changes that can alter height call Parent.PerformLayout so the
 * parent re-measures, while purely visual changes only invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Font = System.Drawing.Font;

namespace StorageHealthMonitor {
/// <summary>
/// Selection is kept in selected and hover in hot, both indexes into options, with -1 meaning none;
/// SetOptions resets both.
/// </summary>
public class Segmented : Control, IHeightForWidth {
	/// <summary>
	/// A null note is stored as an empty string, so the measuring and drawing code can read Note
	/// without a null check.
	/// </summary>
	public class Option {
		public readonly string Title;
		public readonly string Note;
		public readonly bool Enabled;
		public Option(string title, string note = "", bool enabled = true) {
			Title = title;
			Note = note ?? "";
			Enabled = enabled;
		}
	}
	readonly List<Option> options = new List<Option>();
	int selected = -1, hot = -1;
	public event EventHandler SelectedChanged;

	/// <summary>
	/// Selectable plus TabStop let Tab give this control focus, which is what routes arrow keys to
	/// OnKeyDown.
	/// </summary>
	public Segmented() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
			| ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		TabStop = true;
		AccessibleRole = AccessibleRole.RadioButton;
	}
	public int Count { get { return options.Count; } }
	public int SelectedIndex {
		get { return selected; }
		set {
			// Out-of-range and unchanged values return early, so SelectedChanged fires only on a
			// real change; -1 clears the selection. The setter does not look at Option.Enabled.
			if (value < -1 || value >= options.Count || value == selected) return;
			selected = value;
			AccessibleDescription = value >= 0 ? options[value].Title : "";
			Invalidate();
			if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
		}
	}
	/// <summary>
	/// selected is reset to -1 before assigning, so the setter sees a change and raises
	/// SelectedChanged even when select equals the old index. With 3 options and select 5, Min
	/// gives 2; with no options it gives -1, which clears.
	/// </summary>
	public void SetOptions(IEnumerable<Option> list, int select) {
		options.Clear();
		options.AddRange(list);
		hot = -1;
		selected = -1;
		SelectedIndex = Math.Min(select, options.Count - 1);
		if (Parent != null) Parent.PerformLayout();
		Invalidate();
	}

	int Gap { get { return Ui.S(8); } }
	int TextLeft { get { return Ui.S(38); } }
	/// <summary>
	/// Splits the width into equal boxes with Gap between them; n is at least 1, so an empty list
	/// does not divide by zero. Example: width 300, three options, Gap 8 gives w = 284 / 3 ≈ 94.67,
	/// and box 1 starts at x ≈ 102.67.
	/// </summary>
	RectangleF Box(int i, int width) {
		int n = Math.Max(1, options.Count);
		float w = (float)(width - Gap * (n - 1)) / n;
		return new RectangleF(i * (w + Gap), 0, w, Height);
	}
	/// <summary>
	/// All boxes are the same width, so box 0 stands for every card. The text width is that box
	/// width minus the radio column (TextLeft) and a right margin, floored at Ui.S(40).
	/// </summary>
	int TextWidth(int width) {
		return Math.Max(Ui.S(40), (int)Box(0, width).Width - TextLeft - Ui.S(10));
	}
	int TitleHeight(int w) {
		// Takes the tallest wrapped title across all options, and at least one BodyStrong line, so
		// every card shares one height.
		return Math.Max(Ui.BodyStrong.Height, options.Count == 0 ? 0 : options.Max(o => Ui.TextHeight(o.Title, Ui.BodyStrong, w)));
	}
	/// <summary>
	/// Adds Ui.S(11) above and below the tallest title. The Ui.S(1) gap and the tallest note are
	/// added only when some option has a note with nonzero measured height.
	/// </summary>
	public int PreferredHeight(int width) {
		int w = TextWidth(width);
		int notes = options.Count == 0 ? 0 : options.Max(o => Ui.TextHeight(o.Note, Ui.Caption, w));
		return Ui.S(11) + TitleHeight(w) + (notes > 0 ? Ui.S(1) + notes : 0) + Ui.S(11);
	}

	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		g.Clear(Ui.ParentBack(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;
		int textW = TextWidth(Width);
		for (int i = 0; i < options.Count; ++i) {
			var o = options[i];
			var r = Box(i, Width);
			// The 0.5 offsets put the outline on pixel centres under anti-aliasing, and the card
			// stays inside its Box.
			var card = new RectangleF(r.X + 0.5f, 0.5f, r.Width - 1.5f, Height - 1.5f);
			bool chosen = i == selected;
			bool live = Enabled && o.Enabled;
			bool hover = live && i == hot && !chosen;
			// Colours are chosen in a fixed order: chosen first, then unavailable (control or
			// option disabled), then hover, then normal. Hover never applies to the chosen card.
			var fill = chosen ? (Enabled ? Ui.AccentSoft : Ui.Pressed) : !live ? Theme.Surface2 : hover ? Ui.Hover : Color.White;
			var line = chosen ? (Enabled ? Ui.Accent : Ui.Disabled) : !live ? Ui.Divider : hover ? Ui.ControlBorderHover : Ui.ControlBorder;
			Ui.FillRound(g, card, Ui.S(6), fill);
			Ui.DrawRound(g, card, Ui.S(6), line, chosen ? 1.5f : 1f);
			// The inner focus ring is drawn only on the chosen card, and only while the control
			// has focus and focus cues are shown.
			if (chosen && Focused && ShowFocusCues)
				Ui.DrawRound(g, new RectangleF(card.X + 2.5f, 3, card.Width - 5, Height - 6.5f), Ui.S(4), Ui.Text, 1f);

			int titleH = Ui.TextHeight(o.Title, Ui.BodyStrong, textW);
			int notesH = Ui.TextHeight(o.Note, Ui.Caption, textW);
			// The title and note block is centred using this card's own heights, so a card with
			// shorter text is still centred in the shared control height.
			int top = (Height - titleH - (notesH > 0 ? Ui.S(1) + notesH : 0)) / 2;

			float d = Ui.S(16);
			// The ring is centred on the first title line rather than the whole block, so it stays
			// beside the title when the title wraps.
			float cx = r.X + Ui.S(13), cy = top + (Ui.BodyStrong.Height - d) / 2f;
			var ring = chosen ? (Enabled ? Ui.Accent : Ui.Disabled) : live ? Ui.ControlUnderline : Ui.Disabled;
			using (var pen = new Pen(ring, 1.2f))
			g.DrawEllipse(pen, cx, cy, d, d);
			// The filled inner dot of Ui.S(8) is centred inside the Ui.S(16) ring.
			if (chosen) using (var dot = new SolidBrush(ring)) {
				float m = Ui.S(8);
				g.FillEllipse(dot, cx + (d - m) / 2, cy + (d - m) / 2, m, m);
			}

			int left = (int)r.X + TextLeft;
			Ui.DrawText(g, o.Title, Ui.BodyStrong, new Rectangle(left, top, textW, titleH),
				live || chosen ? Ui.Text : Ui.Disabled, TextFormatFlags.WordBreak);
			if (notesH > 0) Ui.DrawText(g, o.Note, Ui.Caption, new Rectangle(left, top + titleH + Ui.S(1), textW, notesH),
				live || chosen ? Ui.Secondary : Ui.Disabled, TextFormatFlags.WordBreak);
		}
	}
	int HitTest(Point p) {
		// Gaps between boxes belong to no option and give -1.
		for (int i = 0; i < options.Count; ++i)
			if (Box(i, Width).Contains(p)) return i;
		return -1;
	}
	protected override void OnMouseMove(MouseEventArgs e) {
		int i = HitTest(e.Location);
		// Repaints only when the hovered index changes, not on every move inside one card.
		if (i != hot) {
			hot = i;
			Cursor = i >= 0 && options[i].Enabled ? Cursors.Hand : Cursors.Default;
			Invalidate();
		}
		base.OnMouseMove(e);
	}
	protected override void OnMouseLeave(EventArgs e) {
		hot = -1; Invalidate(); base.OnMouseLeave(e);
	}
	protected override void OnMouseDown(MouseEventArgs e) {
		int i = HitTest(e.Location);
		// Clicks on gaps or on disabled options are ignored. A valid left click focuses the
		// control first, so the new choice is painted with its focus ring.
		if (e.Button == MouseButtons.Left && i >= 0 && options[i].Enabled) {
			Focus();
			SelectedIndex = i;
		}
		base.OnMouseDown(e);
	}
	protected override bool IsInputKey(Keys keyData) {
		switch (keyData) {
			// Claiming the arrow keys stops the form from using them to move focus to another
			// control.
			case Keys.Left: case Keys.Up: case Keys.Right: case Keys.Down: return true;
		}
		return base.IsInputKey(keyData);
	}
	protected override void OnKeyDown(KeyEventArgs e) {
		int step = e.KeyCode == Keys.Left || e.KeyCode == Keys.Up ? -1
			: e.KeyCode == Keys.Right || e.KeyCode == Keys.Down ? 1 : 0;
		if (step != 0) {
			// Steps from the current selection and skips disabled options, with no wrap: at either
			// end nothing changes. With nothing selected, Left and Up find nothing, while Right
			// and Down start at index 0.
			int i = selected + step;
			while (i >= 0 && i < options.Count) {
				if (options[i].Enabled) { SelectedIndex = i; break; }
				i += step;
			}
			// The key counts as handled for any arrow, even when the selection did not move.
			e.Handled = true;
		}
		base.OnKeyDown(e);
	}
	/// <summary>
	/// Focus and Enabled both change how the cards are painted, so each of these events forces a
	/// repaint.
	/// </summary>
	protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
	protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
	protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
}

public class StepCard : Panel, IHeightForWidth {
	readonly int number;
	readonly string title, tag;
	readonly bool tagWarns;
	readonly Label about, phase, detail;
	/// <summary>
	/// Holds the children added through Add, laid out in order below the about text. The about,
	/// phase and detail labels are kept outside this list.
	/// </summary>
	readonly List<Control> content = new List<Control>();
	/// <summary>
	/// Records each content control's width at the time it was added. Controls that are neither
	/// labels nor IHeightForWidth keep that width, capped at the text width.
	/// </summary>
	readonly Dictionary<Control, int> widths = new Dictionary<Control, int>();
	public StepState State { get; private set; }
	double fraction;
	Rectangle barBounds;
	/// <summary>
	/// When StatusText is non-null it replaces the status chip text derived from State.
	/// </summary>
	public string StatusText;
	public Level? StatusLevel;

	// The protection page's form: the about text in the usual secondary colour, and hide starts the card
	// collapsed (Tag "hidden") until the page shows it.
	public StepCard(int number, string title, string tag, bool hide = false, string about = "")
		: this(number, title, tag, false, about, Ui.Secondary) { if (hide) Tag = "hidden"; }
	public StepCard(int number, string title, string tag, bool tagWarns, string text, Color textColor) {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
			| ControlStyles.OptimizedDoubleBuffer, true);
		BackColor = Color.White;
		Margin = new Padding(0, 0, 0, Ui.S(10));
		this.number = number;
		this.title = title;
		this.tag = tag ?? "";
		this.tagWarns = tagWarns;
		about = TextLabel(text, Ui.Body, textColor);
		phase = TextLabel("", Ui.BodyStrong, Ui.Text);
		detail = TextLabel("", Ui.Body, Ui.Secondary);
		// Phase and detail stay hidden until SetState switches to Running.
		phase.Visible = detail.Visible = false;
		Controls.AddRange(new Control[] { about, phase, detail });
	}
	static Label TextLabel(string s, Font font, Color color) {
		// UseMnemonic is off so '&' is shown literally, and AutoSize is off because Arrange sets
		// every label's bounds.
		return new Label { Text = s, Font = font, ForeColor = color, BackColor = Color.White, UseMnemonic = false, AutoSize = false };
	}
	public T Add<T>(T c) where T : Control {
		// Returns the same control, so callers can create and add it in one expression.
		content.Add(c); widths[c] = c.Width; Controls.Add(c); return c;
	}
	public string About { get { return about.Text; } }
	public void SetAbout(string text, Color color) {
		if (about.Text == text && about.ForeColor == color) return;
		about.Text = text ?? "";
		about.ForeColor = color;
		if (Parent != null) Parent.PerformLayout();
	}
	public void SetStatus(string text, Level? level) {
		// The chip sits in the header and does not change height, so only a repaint is needed.
		if (StatusText == text && StatusLevel == level) return;
		StatusText = text; StatusLevel = level; Invalidate();
	}
	public void SetState(StepState s) {
		if (State == s) return;
		State = s;
		phase.Visible = detail.Visible = s == StepState.Running;
		// Leaving Running clears fraction so a later run starts with an empty bar; the relayout
		// adds or removes the running block's height.
		if (s != StepState.Running) fraction = 0;
		Invalidate();
		if (Parent != null) Parent.PerformLayout();
	}
	public void SetProgress(string phaseText, string detailText, double done) {
		// A phase text that comes or goes changes the card's height, so the parent must re-measure.
		bool measure = phase.Text.Length == 0 != string.IsNullOrEmpty(phaseText);
		phase.Text = phaseText ?? "";
		detail.Text = detailText ?? "";
		fraction = done;
		if (measure && Parent != null) Parent.PerformLayout();
		// Only the bar is repainted here; the phase and detail labels repaint on their own when
		// their text changes.
		Invalidate(barBounds);
	}

	int Pad { get { return Ui.S(20); } }
	int Top0 { get { return Ui.S(16); } }
	/// <summary>
	/// A number of 0 or less removes the badge, and the text then starts at Pad.
	/// </summary>
	int Badge { get { return number <= 0 ? 0 : Ui.S(28); } }
	int TextLeft { get { return Pad + (number > 0 ? Badge + Ui.S(14) : 0); } }
	int HeaderHeight { get { return Math.Max(Badge, Ui.BodyLargeStrong.Height); } }
	static int Measure(Label l, int width) {
		return l.Text.Length == 0 ? 0 : TextRenderer.MeasureText(
			l.Text, l.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 2;
	}
	/// <summary>
	/// One pass both measures and, when apply is true, places the children, so PreferredHeight and
	/// OnLayout cannot disagree. The order is: header, about, visible content, then while running
	/// the phase, the bar and the detail. Example: with empty about, no content and not running,
	/// the result is Top0 + HeaderHeight + Ui.S(2) + Ui.S(16).
	/// </summary>
	int Arrange(int width, bool apply) {
		int left = TextLeft, textWidth = Math.Max(Ui.S(120), width - left - Pad), y = Top0 + HeaderHeight + Ui.S(2);
		int h = Measure(about, textWidth);
		if (apply) about.SetBounds(left, y, textWidth, h);
		y += h;
		bool first = true;
		foreach (var c in content) {
			// Hidden controls and empty labels get zero bounds, so they take neither space nor a
			// gap.
			if (c.Tag as string == "hidden") {
				if (apply) c.SetBounds(0, 0, 0, 0);
				continue;
			}
			if (c is Label && string.IsNullOrEmpty(c.Text)) {
				if (apply) c.SetBounds(0, 0, 0, 0);
				continue;
			}
			// The first visible item gets a Ui.S(12) gap after the about text; later items get
			// Ui.S(10).
			y += first ? Ui.S(12) : Ui.S(10);
			first = false;
			int w = c is IHeightForWidth || c is Label ? textWidth : Math.Min(textWidth, widths[c]);
			int m = c is IHeightForWidth ? ((IHeightForWidth)c).PreferredHeight(textWidth)
			      : c is Label ? Measure((Label)c, textWidth) : c.Height;
			if (apply) c.SetBounds(left, y, w, m);
			y += m;
		}
		if (State == StepState.Running) {
			y += Ui.S(16);
			h = Measure(phase, textWidth);
			if (apply) phase.SetBounds(left, y, textWidth, h);
			y += h + Ui.S(6);
			// barBounds changes only when applying, so OnPaint draws the bar where the last layout
			// put it.
			if (apply) barBounds = new Rectangle(left, y, textWidth, Ui.S(6));
			y += Ui.S(6) + Ui.S(6);
			// Detail keeps at least one Body line of height even when empty, so the card does not
			// grow once detail text arrives.
			h = Math.Max(Measure(detail, textWidth), Ui.Body.Height);
			if (apply) detail.SetBounds(left, y, textWidth, h);
			y += h;
		}
		return y + Ui.S(16);
	}
	public int PreferredHeight(int width) { return Arrange(width, false); }
	protected override void OnLayout(LayoutEventArgs e) { Arrange(Width, true); }

	static void Chip(Graphics g, string text, int x, int cy, Color back, Color fore, bool alignRight) {
		// The pill is as wide as the text plus Ui.S(18) and is vertically centred on cy. With
		// alignRight, x is its right edge.
		int w = Ui.TextWidth(text, Ui.CaptionStrong) + Ui.S(18), h = Ui.CaptionStrong.Height + Ui.S(6);
		var pill = new Rectangle(alignRight ? x - w : x, cy - h / 2, w, h);
		Ui.FillRound(g, pill, h / 2f, back);
		Ui.DrawText(g, text, Ui.CaptionStrong, pill, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}
	protected override void OnPaintBackground(PaintEventArgs e) {
		var g = e.Graphics;
		g.Clear(Ui.ParentBack(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;
		var card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 2f);
		bool live = State == StepState.Running;
		float r = Ui.S(8);
		// A low-alpha fill offset one pixel down, drawn before the white card, shows as a thin
		// shadow under its bottom edge.
		Ui.FillRound(g, new RectangleF(0.5f, 1.5f, Width - 1.5f, Height - 2f), r, Color.FromArgb(12, 0x10, 0x20, 0x40));
		Ui.FillRound(g, card, r, Color.White);
		// While running, the card gets an accent border of 1.5 instead of the normal 1.
		Ui.DrawRound(g, card, r, live ? Ui.Accent : Ui.CardBorder, live ? 1.5f : 1f);
	}
	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		bool live = State == StepState.Running, done = State == StepState.Done;

		if (number > 0) {
			var c = new Rectangle(Pad, Top0 + (HeaderHeight - Badge) / 2, Badge, Badge);
			using (var b = new SolidBrush(done ? Theme.Strong(Level.Good) : live ? Ui.Accent : Ui.AccentSoft))
				g.FillEllipse(b, c);
			// A finished step shows a glyph in place of its number.
			if (done) Ui.DrawGlyph(g, "\uE73E", c, Color.White, Ui.S(13));
			else Ui.DrawText(g, number.ToString(System.Globalization.CultureInfo.InvariantCulture), Ui.BodyStrong, c,
				live ? Color.White : Ui.AccentText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
		int titleW = Ui.TextWidth(title, Ui.BodyLargeStrong);
		// The title box is the measured title width plus Ui.S(4), so the tag chip can start right
		// after it.
		Ui.DrawText(g, title, Ui.BodyLargeStrong, new Rectangle(TextLeft, Top0, titleW + Ui.S(4), HeaderHeight), Ui.Text, TextFormatFlags.VerticalCenter);
		int hcy = Top0 + HeaderHeight / 2;
		if (tag.Length > 0)
			Chip(g, tag, TextLeft + titleW + Ui.S(12), hcy, Theme.Bg(tagWarns ? Level.Warning : Level.Good), Theme.Fg(tagWarns ? Level.Warning : Level.Good), false);
		string status = StatusText;
		Level? lv = StatusLevel;
		// With no explicit StatusText, the chip text is derived from State, except in Waiting,
		// where no chip is drawn. Skipped gets no level, so its chip uses Track with Secondary
		// text.
		if (status == null && State != StepState.Waiting) {
			status = State == StepState.Waiting ? "Waiting" : live ? "Running" : done ? "Done" : State == StepState.Skipped ? "Skipped" : "Not finished";
			lv = live ? Level.Info : done ? Level.Good : State == StepState.Unfinished ? Level.Warning : (Level?)null;
		}
		if (!string.IsNullOrEmpty(status))
			Chip(g, status, Width - Pad, hcy, lv.HasValue ? Theme.Bg(lv.Value) : Theme.Track, lv.HasValue ? Theme.Fg(lv.Value) : Ui.Secondary, true);

		// About and the other labels are children and let the layout manager place them. The progress bar is drawn.
		if (live && barBounds.Width > 0) {
			Ui.FillRound(g, barBounds, barBounds.Height / 2f, Theme.Track);
			// The fraction is clamped to 0..1. The filled part is drawn only once it is at least
			// as wide as the bar is tall, so its round ends do not collapse. With a bar of height
			// 6 and width 200, 0.02 gives fw 4 and nothing is drawn, while 0.05 gives 10.
			float fw = (float)(barBounds.Width * Math.Max(0, Math.Min(1, fraction)));
			if (fw >= barBounds.Height) Ui.FillRound(g, new RectangleF(barBounds.X, barBounds.Y, fw, barBounds.Height), barBounds.Height / 2f, Ui.Accent);
		}
	}
}

public class Pill : Control {
	Level level = Level.Info;
	public Pill() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
			| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		Font = Ui.CaptionStrong; BackColor = Color.Transparent;
	}
	/// <summary>
	/// Set resizes the pill to fit its new text; GetPreferredSize ignores the proposed size.
	/// </summary>
	public void Set(Level l, string text) { level = l; Text = text; Size = GetPreferredSize(Size.Empty); Invalidate(); }
	public override Size GetPreferredSize(Size proposedSize) {
		return new Size(Ui.TextWidth(Text, Font) + Ui.S(26), Font.Height + Ui.S(8));
	}
	protected override void OnPaint(PaintEventArgs e) {
		var g = e.Graphics;
		g.Clear(Ui.ParentBack(this));
		g.SmoothingMode = SmoothingMode.AntiAlias;
		// A radius of half the height gives fully round ends. The level dot sits at Ui.S(9), and
		// the text starts at Ui.S(19) to clear it.
		Ui.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f, Theme.Bg(level));
		float d = Ui.S(6);
		using (var b = new SolidBrush(Theme.Strong(level))) g.FillEllipse(b, Ui.S(9), (Height - d) / 2f, d, d);
		Ui.DrawText(g, Text, Font, new Rectangle(Ui.S(19), 0, Width - Ui.S(19), Height), Theme.Fg(level), TextFormatFlags.VerticalCenter);
	}
}

/// <summary>
/// Data for one navigation entry: the text fields default to empty strings, Footer to false, Badge
/// to 0 and BadgeLevel to Warning.
/// </summary>
public class NavItem {
	public string Key = "";
	public string Text = "";
	public string Glyph = "";
	public bool Footer;
	public int Badge;
	public Level BadgeLevel = Level.Warning;
}
}
