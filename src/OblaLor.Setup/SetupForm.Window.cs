/*
 * Runs the setup window: it loads a snapshot of the machine, shows a picker, checking, progress or
 * result page depending on mode and state, and passes the user's choices to an install runner
 * along with a host the runner reports back through. Layout works in 96-dpi design units: every
 * pass goes through OnLayout into Arrange, which lays out the current page, returns its bottom
 * edge, and lets FitHeight grow or shrink the window to fit. The window has no system frame, so
 * the class answers Windows hit-testing for dragging and resizing, limits maximize to the working
 * area, and paints its own animated gradient border. Rounded corners come from DWM where it
 * supports them, and from a clipping Region otherwise.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OblaLor.Setup.Core;
using Timer = System.Windows.Forms.Timer;

namespace OblaLor.Setup;

/// <summary>The window OblaLor for Windows opens: a white card, no title bar, a colored border.
/// It learns what the machine has, lets the user pick channels, and asks the engine's
/// executor to perform the install.</summary>
internal sealed partial class SetupForm : Form
{
    /// <summary>
    /// The loader, runner and preflight are optional so they can be swapped in; null means reading
    /// the real machine, running InstallPlan.Run and using MachinePreflight.
    /// </summary>
    public SetupForm(SetupMode mode, Func<Snapshot>? load = null, Action<InstallRequest, IInstallerHost>? run = null,
        IPreflightHost? preflight = null, RemoteSetup? remote = null, bool insideMsi = false)
    {
        _mode = mode;
        _remote = remote;
        _insideMsi = insideMsi;
        _load = load ?? (() => Machine.Load(Catalog.MachineArch()));
        _run = run ?? InstallPlan.Run;
        _preflight = preflight ?? new MachinePreflight();

        // Layout stays suspended while all pages are built and the mode text is applied, so
        // Arrange runs once on the finished control set rather than on each added control.
        SuspendLayout();
        AutoScaleMode = AutoScaleMode.Font;
        _scale = DeviceDpi / 96f;
        // WinForms already scales the fonts we create, so our 96-dpi font sizes stay true
        // at any monitor scale. Everything we draw ourselves is multiplied by _scale to match.
        AutoScaleDimensions = CurrentAutoScaleDimensions * (1f / _scale);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        DoubleBuffered = true;
        Text = Heading;
        Icon = OpenIcon("OblaLor.Setup.oblalor.ico");
        ClientSize = new Size((int)DesignWidth, (int)DesignHeight);

        _mark = RenderSvg("OblaLor.Setup.oblalor-mark.svg", new RectangleF(0, 0, 16, 16), Px(16), Px(16));

        // Order matters: Arrange positions these by index 0, 1 and 2 from right to left, so
        // minimize, maximize and close line up in that order.
        _windowButtons = new[]
        {
            new GlyphButton("Minimize", MinimizeGlyph, new PointF(3, 9.5f),
                () => WindowState = FormWindowState.Minimized),
            new GlyphButton("Maximize", MaximizeGlyph, new PointF(3, 3), ToggleMaximize),
            new GlyphButton("Close", DismissGlyph, new PointF(4, 4), Close)
        };
        Controls.AddRange(_windowButtons);

        BuildPicker();
        BuildProgress();
        BuildInstallScreens();
        BuildChecks();
        // Each mode changes only text and visibility here; Uninstall hides the cards and enables
        // its button at once because there is nothing to choose first.
        switch (mode)
        {
            case SetupMode.Install:
                _channelNote.Text = "Choose where the updater and each app get their updates.";
                break;
            case SetupMode.Uninstall:
                _heading.Text = "Uninstall OblaLor?";
                _subtitle.Text = "Are you sure? This removes the OblaLor desktop app and Office add-ins from this computer.";
                _status.Text = "Uninstalling OblaLor";
                _install.Text = "Uninstall";
                _install.Enabled = true;
                foreach (var card in _cards) card.Visible = false;
                break;
            case SetupMode.Modify:
                break;
            default:
                throw new InvalidEnumArgumentException(nameof(mode), (int)mode, typeof(SetupMode));
        }
        // ResumeLayout(false) followed by an explicit PerformLayout gives one layout pass before
        // the snapshot is applied and the starting page for the mode is shown.
        ResumeLayout(false);
        PerformLayout();
        ApplySnapshot();
        if (mode == SetupMode.Modify) ShowPicker();
        if (mode == SetupMode.Install) ShowChecking();
    }

    /// <summary>
    /// Starts at 1, and only this class can change it.
    /// </summary>
    internal int Result { get; private set; } = 1;

    // --- Picker page ---

    private readonly CheckList _checks = new() { Visible = false };

    private readonly Font _titleFont = AppFonts.Regular(12f);
    private readonly TextBlock _heading = new(Heading, AppFonts.Bold(40f), Ink, 52f);
    private readonly TextBlock _subtitle = new(Subtitle, AppFonts.Regular(15f), Muted, 28f);
    private readonly Card[] _cards =
    {
        new(new[] { new Tile(OblaLorArt, new PointF(44.845f, 26.542f), 5) },
            "OblaLor desktop app", "Open OblaLor from your desktop."),
        new(new[]
            {
                new Tile(WordArt, new PointF(26.542f, 26.542f), 5),
                new Tile(OutlookArt, new PointF(62.387f, 27.303f), -7)
            },
            "OblaLor Office add-ins with Document Intelligence",
            "Connect Outlook and Word to your matters, and get AI insights and help right where you work.")
    };
    private readonly PillButton _cancel = new("Cancel", ButtonKind.Default);
    private readonly PillButton _install = new("Install", ButtonKind.Primary);
    // --- Installed channels (Modify only) ---

    private readonly TextBlock _channelHeading =
        new("Update channels", AppFonts.Bold(16f), Ink, 24f) { Visible = false };
    private readonly TextBlock _channelNote = new("Switching a channel changes how each app updates once you apply changes.",
        AppFonts.Regular(14f), Muted, 22f) { Visible = false };
    private readonly PillButton _repair = new("Repair", ButtonKind.Default) { Visible = false };
    private readonly PillButton _details = new("Details", ButtonKind.Default) { Visible = false };

    private readonly Stopwatch _borderClock = new();

    /// <summary>
    /// Ticks about 30 times a second; the border angle in OnPaint comes from _borderClock, not from
    /// counting ticks, so a late tick never changes the spin speed.
    /// </summary>
    private readonly Timer _borderTimer = new() { Interval = 33 };

    private readonly Dropdown _updater = new("Updater", Channels.All);
    /// <summary>
    /// One checkbox per catalog app, keyed by the app id, and all checked by default (filled in
    /// BuildPicker).
    /// </summary>
    private readonly Dictionary<string, CheckBox> _chosen = [];
    /// <summary>
    /// Per-app channel dropdowns; index 0 means "Same as updater", and the real channels follow it
    /// in Channels.All order.
    /// </summary>
    private readonly Dictionary<string, Dropdown> _apps = [];
    /// <summary>
    /// Filled by AddSetting with the updater first and then the apps in catalog order; this order
    /// sets both the three-column grid and the tab order.
    /// </summary>
    private readonly List<(TextBlock Label, Dropdown Box)> _channelFields = [];
    // --- Progress page ---

    private readonly TextBlock _status = new("Setting up OblaLor for Windows", AppFonts.Bold(40f), Ink, 52f)
    { Visible = false };
    private readonly TextBlock _step = new("", AppFonts.Regular(15f), Muted, 28f) { Visible = false };
    private readonly ProgressRing _ring = new() { Visible = false };
    private readonly LogPanel _log = new() { Visible = false };
    private readonly PillButton _close = new("Close", ButtonKind.Primary) { Visible = false };
    private IReadOnlyList<string> _blocking = [];
    /// <summary>
    /// Only three reusable lines exist, so ArrangeProgress shows at most three planned steps
    /// however many _planned holds.
    /// </summary>
    private readonly TextBlock[] _lines = Enumerable.Range(0, 3).Select(_ => new TextBlock("", AppFonts.Regular(15f), Ink, 22f)).ToArray();
    private InstallPlan.ProgressLine[] _planned = [];
    private readonly CancellationTokenSource _closing = new();
    private readonly FeatureTour _tour = new() { Visible = false };
    // --- Install result screens ---

    private readonly InstallBar _bar = new() { Visible = false };
    private readonly StatusLine _statusLine = new() { Visible = false };
    private readonly InstalledList _installedList = new() { Visible = false };
    private readonly PillButton _getStarted = new("Get started with OblaLor", ButtonKind.Primary) { Visible = false };
    private readonly Stopwatch _revealClock = new();

    /// <summary>
    /// Ticks about 60 times a second, twice as often as the border timer.
    /// </summary>
    private readonly Timer _revealTimer = new() { Interval = 16 };

    /// <summary>
    /// Each entry pairs a control with a top position in design units and a flag for whether it
    /// slides.
    /// </summary>
    private (Control Control, float Top, bool Slide)[] _reveals = [];

    /// <summary>
    /// Rounds design units to device pixels; at 144 dpi the scale is 1.5, so Px(17.5f) is 26.25,
    /// rounded to 26.
    /// </summary>
    private int Px(float design) => (int)Math.Round(design * _scale);

    /// <summary>
    /// Both edges are rounded separately instead of rounding the width, so controls that share a
    /// design edge also share a pixel edge; at scale 1.25, x 10.3 and width 5 give left 13 and
    /// right 19.
    /// </summary>
    private void Place(Control control, float x, float y, float width, float height) =>
        control.Bounds = Rectangle.FromLTRB(Px(x), Px(y), Px(x + width), Px(y + height));

    private void BuildPicker()
    {
        // Ctrl plus a left click on the heading toggles the hidden update-channel settings; the
        // gesture does nothing in Uninstall mode.
        _heading.MouseUp += (_, e) =>
        {
            if (_mode == SetupMode.Uninstall || e.Button != MouseButtons.Left || !ModifierKeys.HasFlag(Keys.Control))
                return;
            _showChannels = !_showChannels;
            _channelHeading.Visible = _showChannels;
            _channelNote.Visible = _showChannels;
            foreach (var (label, box) in _channelFields)
            {
                label.Visible = _showChannels;
                box.Visible = _showChannels;
            }
            RefreshPlan();
            PerformLayout();
        };
        Controls.Add(_heading);
        Controls.Add(_subtitle);
        Controls.Add(_channelHeading);
        Controls.Add(_channelNote);
        Controls.AddRange(_cards);

        foreach (var app in Catalog.Apps) _chosen[app.App] = new CheckBox { Checked = true };

        _updater.SelectedItem = "stable";
        _updater.SelectedIndexChanged += (_, _) => RefreshPlan();
        AddSetting("Updater", _updater);
        foreach (var app in Catalog.Apps)
        {
            var box = new Dropdown(app.Display, ["Same as updater", .. Channels.All]) { SelectedIndex = 0 };
            box.SelectedIndexChanged += (_, _) => RefreshPlan();
            _apps[app.App] = box;
            AddSetting(app.Display, box);
        }

        _install.Enabled = false;
        // On the Blocked page the primary button runs whatever action that page set instead of
        // installing.
        _install.Click += async (_, _) =>
        {
            if (_page == Page.Blocked)
            {
                _blockedAction?.Invoke();
                return;
            }
            // `|=` keeps a repair flag that is already set; otherwise Modify counts as a repair
            // only when clicked from the picker with the channel settings hidden, since nothing
            // else could have changed.
            _repairing |= _mode == SetupMode.Modify && !_showChannels && _page == Page.Picker;
            await (_mode == SetupMode.Uninstall ? Uninstall() : Install());
        };
        _repair.Click += async (_, _) =>
        {
            _repairing = true;
            await Install();
        };
        // While work is running, Cancel asks for cancellation and leaves the window open; on the
        // Blocked page it runs the secondary action if one exists; only otherwise does it close.
        _cancel.Click += (_, _) =>
        {
            if (Working)
            {
                RequestCancel();
                return;
            }
            if (_page == Page.Blocked && _blockedSecondary is { } secondary)
            {
                secondary();
                return;
            }
            Close();
        };
        // Setting CancelButton routes Escape through the same handler, so Escape during an install
        // requests cancellation instead of closing.
        CancelButton = _cancel;
        Controls.Add(_cancel);
        Controls.Add(_repair);
        Controls.Add(_details);
        Controls.Add(_install);
        _details.Click += (_, _) => ShowDetails();

        // Tab order runs through the channel dropdowns in grid order and then the footer buttons
        // from left-hand Cancel to Install.
        var tab = 0;
        foreach (var (_, box) in _channelFields) box.TabIndex = tab++;
        _cancel.TabIndex = tab++;
        _repair.TabIndex = tab++;
        _details.TabIndex = tab++;
        _install.TabIndex = tab;
    }

    /// <summary>
    /// Settings start hidden and only appear through the Ctrl-click toggle; each label is paired
    /// with its dropdown so both are placed and shown together.
    /// </summary>
    private void AddSetting(string label, Dropdown box)
    {
        var text = new TextBlock(label, AppFonts.Regular(14f), Muted, 22f) { Visible = false };
        box.Visible = false;
        Controls.Add(text);
        Controls.Add(box);
        _channelFields.Add((text, box));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Arrange sets Bounds, MinimumSize and Height, which can raise layout again; the flag
        // stops that nested pass, and the finally block clears it even if Arrange throws.
        if (_arranging) return;
        _arranging = true;
        try
        {
            Arrange();
        }
        finally
        {
            _arranging = false;
        }
    }

    /// <summary>
    /// Everything here is in design units until Px converts it; at a width of 772 the window
    /// buttons start at 642.5, 686.5 and 730.5.
    /// </summary>
    private void Arrange()
    {
        var width = ClientSize.Width / _scale;
        Place(_windowButtons[0], width - 129.5f, 5.5f, 28f, 28f);
        Place(_windowButtons[1], width - 85.5f, 5.5f, 28f, 28f);
        Place(_windowButtons[2], width - 41.5f, 5.5f, 28f, 28f);

        var contentWidth = width - 67f;
        var contentTop = 53.5f;
        // Each page arranger returns the bottom of its content, and the picker and progress pages
        // add a 16-unit gap below it.
        var contentBottom = _page switch
        {
            Page.Picker => ArrangePicker(contentTop, contentWidth) + 16f,
            Page.Progress => ArrangeProgress(contentTop, contentWidth) + 16f,
            Page.Installing or Page.Uninstalling => ArrangeInstalling(contentTop, contentWidth),
            Page.Installed => ArrangeInstalled(contentTop, contentWidth),
            Page.Failed or Page.Blocked => ArrangeFailed(contentTop, contentWidth),
            Page.Checking => ArrangeChecking(contentTop, contentWidth),
            _ => throw new InvalidEnumArgumentException(nameof(_page), (int)_page, typeof(Page))
        };
        // FitHeight may resize the window, so the footer is measured from the resulting ClientSize
        // and not from the content bottom.
        FitHeight(contentBottom + FooterHeight + Border);

        var footer = ClientSize.Height / _scale - Border - FooterHeight;
        var buttonTop = Px(footer + 16f);
        var buttonBottom = Px(footer + 16f + 32f);
        var right = ClientSize.Width - Px(ContentLeft);
        var focusMargin = Px(2f);

        var install = Rectangle.FromLTRB(right - _install.FitWidth, buttonTop, right, buttonBottom);
        // While working or checking, Cancel moves into the right-most slot that Install normally
        // holds.
        var cancelRight = Working || _page == Page.Checking ? right : install.Left - Px(8f);
        var cancel = Rectangle.FromLTRB(cancelRight - _cancel.FitWidth, buttonTop, cancelRight, buttonBottom);
        var close = Rectangle.FromLTRB(right - _close.FitWidth, buttonTop, right, buttonBottom);
        var getStarted = Rectangle.FromLTRB(right - _getStarted.FitWidth, buttonTop, right, buttonBottom);

        // Buttons are laid out at their visual size and then inflated 2 units on every side, so
        // the clickable bounds reach 2 units beyond the pill.
        _install.Bounds = Rectangle.Inflate(install, focusMargin, focusMargin);
        _cancel.Bounds = Rectangle.Inflate(cancel, focusMargin, focusMargin);
        var repairRight = cancel.Left - Px(8f);
        _repair.Bounds = Rectangle.Inflate(
            Rectangle.FromLTRB(repairRight - _repair.FitWidth, buttonTop, repairRight, buttonBottom), focusMargin, focusMargin);
        var left = Px(ContentLeft);
        _details.Bounds = Rectangle.Inflate(
            Rectangle.FromLTRB(left, buttonTop, left + _details.FitWidth, buttonBottom), focusMargin, focusMargin);
        _close.Bounds = Rectangle.Inflate(close, focusMargin, focusMargin);
        _getStarted.Bounds = Rectangle.Inflate(getStarted, focusMargin, focusMargin);

        // The log fills the space from _logTop, recorded by ArrangeProgress, down to 16 units
        // above the footer, but never less than LogMinimum.
        if (_log.Visible)
            Place(_log, ContentLeft, _logTop, contentWidth, Math.Max(LogMinimum, footer - 16f - _logTop));
    }

    private float ArrangePicker(float y, float contentWidth)
    {
        // The width is taken as a difference of rounded edges so text is measured at exactly the
        // pixel width Place gives it.
        var width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        var headingHeight = _heading.HeightFor(width);
        Place(_heading, ContentLeft, y, contentWidth, headingHeight);
        y += headingHeight + 16f;
        var subtitleHeight = _subtitle.HeightFor(width);
        Place(_subtitle, ContentLeft, y, contentWidth, subtitleHeight);
        y += subtitleHeight;
        if (_mode == SetupMode.Uninstall) return y;

        y += 16f;
        // Install mode stacks the cards 8 units apart with 16 after the last; Modify skips the
        // cards, and with channels hidden it returns early, taking back the 16-unit gap added
        // above.
        if (_mode != SetupMode.Modify)
        {
            for (var i = 0; i < _cards.Length; i++)
            {
                var card = _cards[i];
                var cardHeight = card.HeightFor(width);
                Place(card, ContentLeft, y, contentWidth, cardHeight);
                y += cardHeight + (i < _cards.Length - 1 ? 8 : 16);
            }
            if (!_showChannels) return y;
            y += 16f;
        }
        else if (!_showChannels)
        {
            return y - 16f;
        }

        y += 12f;
        Place(_channelHeading, ContentLeft, y, contentWidth, 24f);
        y += 26f;
        Place(_channelNote, ContentLeft, y, contentWidth, 22f);
        y += 38f;

        // Three columns with 16-unit gutters; at a content width of 705 each column is (705 - 32)
        // / 3 = 224.33 units.
        var columnWidth = (contentWidth - 32f) / 3f;
        for (var i = 0; i < _channelFields.Count; i++)
        {
            var (label, box) = _channelFields[i];
            var x = ContentLeft + i % 3 * (columnWidth + 16f);
            var rowTop = y + i / 3 * 78;
            Place(label, x, rowTop, columnWidth, 22f);
            // The dropdown sits 28 units below its label and reaches 2 units past the column on
            // each side.
            Place(box, x - 2f, rowTop + 30f - 2f, columnWidth + 4f, TitleHeight);
        }
        // This is ceiling division, and _channelFields always has the updater, so there is at
        // least one row; with 4 fields there are 2 rows, and the height is 2 × 62 + 16 = 140
        // units.
        var rows = (_channelFields.Count + 3 - 1) / 3;
        return y + rows * 62 + (rows - 1) * 16;
    }

    private float ArrangeProgress(float y, float contentWidth)
    {
        var width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        var statusHeight = _status.HeightFor(width);
        Place(_status, ContentLeft, y, contentWidth, statusHeight);
        y += statusHeight + 16f;
        // When a plan exists its lines replace the single step text, and the step text is hidden
        // so the two never overlap.
        if (_planned.Length != 0)
        {
            _step.Visible = false;
            foreach (var line in _lines.Take(_planned.Length))
            {
                Place(line, ContentLeft, y, contentWidth, 22f);
                y += 30f;
            }
            y += 8f;
        }
        else
        {
            var stepHeight = _step.HeightFor(width);
            Place(_step, ContentLeft, y, contentWidth, stepHeight);
            y += stepHeight + 16f;
        }
        if (_ring.Visible)
        {
            Place(_ring, ContentLeft, y, 32f, 32f);
            y += 32f;
        }
        _logTop = y;
        // The log's minimum height counts toward the content bottom so FitHeight keeps room for
        // it; Arrange later stretches the log to the footer.
        return _log.Visible ? y + LogMinimum : y;
    }

    /// <summary>
    /// The window's minimum size is always the design width and the larger of the design height and
    /// the content's needs.
    /// </summary>
    private void FitHeight(float needed)
    {
        var height = Math.Max(DesignHeight, needed);
        var minimum = new Size(Px(DesignWidth), Px(height));
        if (minimum == MinimumSize) return;
        // The window snaps to the new minimum height only if it was already at its old minimum or
        // had none, so a height the user chose is kept unless the new minimum forces it larger.
        var atMinimum = MinimumSize.IsEmpty || Height == MinimumSize.Height;
        MinimumSize = minimum;
        if (WindowState != FormWindowState.Normal) return;
        if (atMinimum) Height = minimum.Height;
        // After a height change the top is clamped so the bottom stays inside the screen's working
        // area, and if the window is taller than that area its top is held at the area's top.
        if (IsHandleCreated)
        {
            var area = Screen.FromHandle(Handle).WorkingArea;
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
        }
    }

    private void ToggleMaximize() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    protected override CreateParams CreateParams
    {
        get
        {
            // The borderless style drops these bits; adding them back lets the window be minimized
            // and maximized through the usual Windows paths, such as clicking its taskbar button.
            const int minimizeBox = 0x20000, maximizeBox = 0x10000;
            var parameters = base.CreateParams;
            parameters.Style |= minimizeBox | maximizeBox;
            return parameters;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        const int cornerPreference = 33, borderColor = 34;
        var round = 2;
        // A zero result means DWM accepted the rounded-corner request and rounds the corners
        // itself, so its own border color is turned off and no clipping Region is needed;
        // otherwise OnResize clips the corners.
        _dwmCorners = DwmSetWindowAttribute(Handle, cornerPreference, ref round, sizeof(int)) == 0;
        if (_dwmCorners)
        {
            var noColor = -2;
            DwmSetWindowAttribute(Handle, borderColor, ref noColor, sizeof(int));
            Region = null;
        }
        // The shadow needs the window handle, so it is created here, and PlaceShadow does nothing
        // before this runs.
        _shadow = new ShadowWindow(Handle, _scale);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        graphics.DrawImage(_mark, Px(17.5f), Px(11.5f), _mark.Width, _mark.Height);
        DrawLine(graphics, Text, _titleFont, Ink, Px(41.5f), 12.5f * _scale, 14f * _scale, DeviceDpi);

        var border = Border * _scale;
        // The frame is inset by half the pen width so the centered stroke lies entirely inside the
        // client area; shrinking the radius by the same amount keeps the outer curve at the 8-unit
        // window radius.
        var frame = RectangleF.Inflate(ClientRectangle, -border / 2f, -border / 2f);
        var radius = WindowState == FormWindowState.Maximized ? 0f : 8f * _scale;
        using var path = RoundedRect(frame, radius - border / 2f);
        // The gradient angle is the fraction of the current BorderTurnSeconds period that has
        // passed, times 360; a quarter of the way through a period gives 90 degrees.
        var turn = (float)(_borderClock.Elapsed.TotalSeconds / BorderTurnSeconds % 1d * 360d);
        using var brush = BorderBrush(ClientRectangle, turn);
        using var pen = new Pen(brush, border);
        graphics.DrawPath(pen, path);
    }

    private static LinearGradientBrush BorderBrush(RectangleF bounds, float turn)
    {
        // The black endpoint colors are placeholders, because setting InterpolationColors replaces
        // them with the three-stop blend.
        var brush = new LinearGradientBrush(bounds, Color.Black, Color.Black, turn, false);
        brush.InterpolationColors = new ColorBlend
        {
            Colors = new[] { Color.FromArgb(240, 69, 36), Color.FromArgb(247, 148, 31), Color.FromArgb(107, 107, 115) },
            Positions = new[] { 0f, 0.45f, 1f }
        };
        return brush;
    }

    protected override void WndProc(ref Message m)
    {
        const int ncHitTest = 0x84, getMinMaxInfo = 0x24;
        if (m.Msg == ncHitTest)
        {
            // The point is in screen coordinates with x in the low word and y in the high word;
            // the casts to short keep negative values, which monitors left of or above the primary
            // produce.
            var position = m.LParam.ToInt64();
            m.Result = HitTest(PointToClient(new Point((short)(position & 0xFFFF), (short)(position >> 16 & 0xFFFF))));
            // The message returns without calling base, so this hit test is what Windows acts on
            // for dragging and resizing.
            return;
        }
        base.WndProc(ref m);
        // Base fills in the default limits first, and then FitMaximized overrides them.
        if (m.Msg == getMinMaxInfo) FitMaximized(m.LParam);
    }

    private nint HitTest(Point point)
    {
        const int htNowhere = 0, htClient = 1, htCaption = 2, htLeft = 10, htRight = 11, htTop = 12,
            htTopLeft = 13, htTopRight = 14, htBottom = 15, htBottomLeft = 16, htBottomRight = 17;
        // Resize grips exist only in the normal state, and corners are tested before plain edges;
        // a point 3 units from both the top and the left edge gives htTopLeft.
        if (WindowState == FormWindowState.Normal)
        {
            var grip = Px(Grip);
            var left = point.X < grip;
            var right = point.X >= ClientSize.Width - grip;
            var top = point.Y < grip;
            var bottom = point.Y >= ClientSize.Height - grip;
            var edge = top ? (left ? htTopLeft : right ? htTopRight : htTop)
                : bottom ? (left ? htBottomLeft : right ? htBottomRight : htBottom)
                : left ? htLeft
                : right ? htRight
                : htNowhere;
            if (edge != htNowhere) return edge;
        }
        // The top 37.5 units act as the title bar for dragging, and the rest is ordinary client
        // area.
        return point.Y < Px(37.5f) ? htCaption : htClient;
    }

    private void FitMaximized(nint parameter)
    {
        var info = Marshal.PtrToStructure<MinMaxInfo>(parameter);
        var screen = Screen.FromHandle(Handle);
        // The maximized position is relative to the monitor's full bounds; with a 40-pixel taskbar
        // across the top it becomes (0, 40), and the size becomes the working area, so maximizing
        // leaves the taskbar uncovered.
        info.MaxPosition = new Point(screen.WorkingArea.Left - screen.Bounds.Left, screen.WorkingArea.Top - screen.Bounds.Top);
        info.MaxSize = new Point(screen.WorkingArea.Width, screen.WorkingArea.Height);
        Marshal.StructureToPtr(info, parameter, false);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The clipping Region is only needed when DWM is not rounding the corners; it is removed
        // when maximized so the window fills its area with square corners.
        if (!_dwmCorners)
        {
            var previous = Region;
            if (WindowState == FormWindowState.Maximized)
            {
                Region = null;
            }
            else
            {
                using var path = RoundedRect(ClientRectangle, 8f * _scale);
                Region = new Region(path);
            }
            // The old region is disposed only after the new one is assigned, so the form never
            // holds a disposed Region.
            previous?.Dispose();
        }
        PlaceShadow();
        Invalidate();
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        PlaceShadow();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        PlaceShadow();
    }

    /// <summary>
    /// The shadow shows only while the window is visible and in the normal state.
    /// </summary>
    private void PlaceShadow() =>
        _shadow?.Place(Bounds, Visible && WindowState == FormWindowState.Normal, 8f * _scale);

    internal static GraphicsPath RoundedRect(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // A zero or negative radius gives a plain rectangle; this covers maximized windows and
        // cases where subtracting half a stroke width pushes the radius below zero.
        var diameter = Math.Max(0f, radius) * 2f;
        if (diameter <= 0f)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // The arcs go clockwise from the top-left corner, and CloseFigure draws the last straight
        // edge.
        path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private static void FillRounded(Graphics graphics, RectangleF bounds, float radius, Color fill, Color? stroke = null, float strokeWidth = 0)
    {
        using (var path = RoundedRect(bounds, radius))
        using (var brush = new SolidBrush(fill))
        {
            graphics.FillPath(brush, path);
        }
        // The stroke is optional, and when present it is drawn after the fill so it sits on top.
        if (stroke is { } color) StrokeInside(graphics, bounds, radius, color, strokeWidth);
    }

    private static void StrokeInside(Graphics graphics, RectangleF bounds, float radius, Color color, float width)
    {
        // The path is inset by half the pen width so the stroke stays inside the bounds, and the
        // radius shrinks by the same amount so the curve stays concentric with the fill.
        using var path = RoundedRect(RectangleF.Inflate(bounds, -width / 2f, -width / 2f), radius - width / 2f);
        using var pen = new Pen(color, width);
        graphics.DrawPath(pen, path);
    }
}
