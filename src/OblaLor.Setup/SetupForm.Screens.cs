/*
 * Drives the setup window's screens for installing, uninstalling, finished, failed and blocked
 * states, and feeds install progress into a bar, a ring, status lines and a check list. Progress
 * and log callbacks may arrive from a worker thread, so they are moved onto the UI thread with
 * BeginInvoke before any control is touched. Each Show method calls HideScreens, sets _page, fills
 * in the text, shows only its own controls and then calls PerformLayout. The Arrange methods stack
 * the visible controls from top to bottom. A reveal animation fades and lifts chosen controls in
 * with cubic-bezier easing, and layout reads their rise offsets while it runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Svg;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

/// <summary>The Setup window: welcome, installing, done, failure.</summary>
internal sealed partial class SetupForm : Form
{
    private static readonly TimeSpan CheckHold = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Palette for the custom-painted controls; the four-argument colors put alpha first, so
    /// HoverWash is 56 of 255 opaque.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(0x1A, 0x1A, 0x1A);
    private static readonly Color Muted = Color.FromArgb(0x66, 0x66, 0x66);
    private static readonly Color Tertiary = Color.FromArgb(0x80, 0x80, 0x80);
    private static readonly Color CardFill = Color.FromArgb(0xFA, 0xFB, 0xFD);
    private static readonly Color Hairline = Color.FromArgb(0xD9, 0xE7, 0xF2);
    private static readonly Color HoverWash = Color.FromArgb(56, 0xBB, 0xCE, 0xE2);
    private static readonly Color PrimaryHover = Color.FromArgb(0x66, 0x66, 0x66);
    private static readonly Color PrimaryEdge = Color.FromArgb(204, 0x1E, 0x36, 0x5E);
    private static readonly Color PrimarySheen = Color.FromArgb(26, 255, 255, 255);
    private static readonly Color FocusRing = Color.FromArgb(0x44, 0x44, 0x44);
    private static readonly Color FocusInner = Color.FromArgb(0xD8, 0xD8, 0xD8);
    private static readonly Color DisabledFill = Color.FromArgb(102, 0xE5, 0xE5, 0xE5);
    private static readonly Color InstallIdle = Color.FromArgb(0xE5, 0xE5, 0xE5);
    private static readonly Color InstallIdleText = Color.FromArgb(0x8E, 0x9A, 0xAE);
    private static readonly Color InstallText = Color.FromArgb(0xF5, 0xF5, 0xF5);
    /// <summary>
    /// Created once per process and shared by all painting and text measuring.
    /// </summary>
    private static readonly StringFormat Typographic = TypographicFormat();
    private static readonly Graphics Measurer = MeasuringGraphics();
    private static readonly Color Orange = Color.FromArgb(0xF0, 0x45, 0x24);
    private static readonly Color Amber = Color.FromArgb(0xF7, 0x94, 0x1F);
    /// <summary>
    /// Check-mark points in a 20-unit box, which DrawCheck scales and offsets; the stroke runs from
    /// the first point to the middle one and then to the last.
    /// </summary>
    private static readonly PointF[] Tick = [new(6.4f, 10.3f), new(8.9f, 12.8f), new(13.6f, 7.7f)];

    private sealed partial class CheckList : Control, IFades
    {
        public const float ListHeight = 165;
        private const float RowHeight = 40;
        /// <summary>
        /// Animation durations in seconds, timed against _clock.
        /// </summary>
        private const double SpinSeconds = 0.9;
        private const double DotSeconds = 0.3;
        private const double TickDelay = 0.1;
        private const double TickSeconds = 0.35;

        private readonly Font _labelFont = AppFonts.Bold(14);
        private readonly Font _valueFont = AppFonts.Regular(14);
        /// <summary>
        /// Reset restarts this clock and SetDone stamps rows with it, so row animations are timed
        /// from when the list was filled.
        /// </summary>
        private readonly Stopwatch _clock = new();
        /// <summary>
        /// Only repaints, about 60 times a second; Changed and OnVisibleChanged keep it running
        /// only while the list is visible and animations are on.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
        private Row[] _rows = [];
        private float _fade = 1;

        public CheckList()
        {
            BackColor = Color.White;
            TabStop = false;
            AccessibleRole = AccessibleRole.List;
            // Double-buffered user painting keeps the 16 ms repaints from flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint, true);
            _timer.Tick += (_, _) => Invalidate();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float Fade
        {
            get => _fade;
            // Repaints at once because the reveal timer changes Fade on every step.
            set { _fade = value; Invalidate(); }
        }

        /// <summary>
        /// Replaces every row and restarts the clock; row indexes passed to SetChecking and SetDone
        /// must stay below labels.Length, or the array access throws.
        /// </summary>
        public void Reset(string[] labels)
        {
            _rows = labels.Select(label => new Row(label)).ToArray();
            _clock.Restart();
            Changed();
        }

        public void SetChecking(int row)
        {
            _rows[row].State = State.Checking;
            _rows[row].Value = "Checking…";
            Changed();
        }

        public void SetDone(int row, string value)
        {
            _rows[row].State = State.Done;
            _rows[row].Value = value;
            // Storing the finish time lets painting animate this row's tick from that moment
            // rather than from Reset.
            _rows[row].DoneAt = _clock.Elapsed.TotalSeconds;
            Changed();
        }

        private void Changed()
        {
            // Rebuilds the accessible name from every row, e.g. "Files done 2 of 2, Add-ins
            // checking"; TrimEnd drops the trailing space when a done row's value is empty.
            AccessibleName = string.Join(", ", _rows.Select(row => (row.State switch
            {
                State.Waiting => row.Label + " waiting",
                State.Checking => row.Label + " checking",
                State.Done => (row.Label + " done " + row.Value).TrimEnd(),
                _ => throw new InvalidEnumArgumentException(nameof(row.State), (int)row.State, typeof(State))
            })));
            // Re-evaluated on every change so the timer starts when rows begin animating while the
            // list is already visible.
            _timer.Enabled = Visible && AnimationsOn();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Stops repaint ticks while hidden and resumes them when the list is shown again.
            _timer.Enabled = Visible && AnimationsOn();
        }
    }

    /// <summary>
    /// Each call builds a new MachineHost that reports through Log and a progress callback. The
    /// callback throws OperationCanceledException to abort the work once a cancel is requested, but
    /// only while steps remain, so the final completed == total report still reaches the screen.
    /// </summary>
    private MachineHost Host() => new MachineHost(Log, (completed, total) =>
    {
        if (_cancelRequested && completed < total) throw new OperationCanceledException();
        if (InvokeRequired) BeginInvoke(() => ApplyProgress(completed, total));
        else ApplyProgress(completed, total);
    });

    /// <summary>
    /// Routes progress by page: the install page updates the bar and status text, the uninstall
    /// page only the bar, and any other page the ring and per-item lines.
    /// </summary>
    private void ApplyProgress(int completed, int total)
    {
        switch (_page)
        {
            case Page.Installing: ShowInstallProgress(completed, total); break;
            case Page.Uninstalling: _bar.SetSteps(completed, total); break;
            default: _ring.SetProgress(completed, total); ShowLines(completed); break;
        }
    }

    private void ShowLines(int completed)
    {
        for (var i = 0; i < _planned.Length; i++)
        {
            var line = _planned[i];
            var verb = line.Removing ? "Removing" : "Installing";
            if (i < completed) { _lines[i].Text = "Finished " + verb + " " + line.Name; _lines[i].ForeColor = Muted; }
            else if (i == completed) { _lines[i].Text = verb + " " + line.Name; _lines[i].ForeColor = Ink; }
            else _lines[i].Text = "";
        }
    }

    // Terminal: completes the ring, brings the log forward on failure, and leaves Close focused.
    private void ShowResult(string heading, string detail, bool failed = false)
    {
        // Re-posts itself to the UI thread when a worker calls it.
        if (InvokeRequired) { BeginInvoke(() => ShowResult(heading, detail, failed)); return; }
        // Hides everything only when coming from another page, so a result shown during progress
        // keeps that screen.
        if (_page != Page.Progress) { HideScreens(); _page = Page.Progress; _status.Visible = true; }
        _status.Text = heading;
        _step.Text = detail;
        _step.Visible = true;
        foreach (var line in _lines) line.Visible = false;
        // Emptying _planned makes ShowLines write nothing if a late progress report arrives after
        // the result.
        _planned = System.Array.Empty<InstallPlan.ProgressLine>();
        _ring.SetProgress(1, 1);
        _ring.Visible = !failed;
        _log.Visible = failed;
        _close.Visible = true;
        PerformLayout();
        _close.Focus();
    }

    private void Log(string message)
    {
        // Runs on the UI thread. The message goes into the step text only on the progress page and
        // always into the in-window log. It is then appended to the file set by ShowInstalling or
        // ShowUninstalling, creating the folder first.
        if (InvokeRequired) { BeginInvoke(() => Log(message)); return; }
        if (_page == Page.Progress) _step.Text = message;
        _log.AppendLine(message);
        PerformLayout();
        if (_logFile is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
        File.AppendAllText(_logFile, message + Environment.NewLine);
    }

    /// <summary>
    /// OnFormClosing uses this to turn a user close into a cancel while work runs.
    /// </summary>
    private bool Working => _page is Page.Installing or Page.Uninstalling;

    /// <summary>
    /// Subscribes event handlers, so a second call would run GetStarted and StepReveal twice per
    /// event; _cards must already have their text.
    /// </summary>
    private void BuildInstallScreens()
    {
        _installedList.SetRows(new[]
        {
            ("OblaLor.Setup.oblalor-icon.svg", _cards[0].Text),
            ("OblaLor.Setup.word-icon.svg", _cards[1].Text)
        });
        _getStarted.Click += (_, _) => GetStarted();
        _revealTimer.Tick += (_, _) => StepReveal();
        Controls.AddRange([_tour, _bar, _statusLine, _installedList, _getStarted]);
    }

    /// <summary>
    /// Every control any page can show. HideScreens hides exactly this set, so a page control
    /// missing from it would stay visible on later screens.
    /// </summary>
    private IEnumerable<Control> PageControls() =>
        new Control[]
            { _heading, _subtitle, _channelHeading, _channelNote, _cancel, _repair, _details, _install,
              _status, _step, _ring, _log, _close, _tour, _bar, _statusLine, _installedList, _getStarted, _checks }
            .Concat(_cards).Concat(_lines)
            .Concat(_channelFields.SelectMany(field => new Control[] { field.Label, field.Box }));

    private void HideScreens()
    {
        // Ending the reveal first snaps faded controls back to full opacity, and restoring _cancel
        // as CancelButton undoes the override made by ShowRollbackIncomplete.
        EndReveal();
        _blockedSecondary = null;
        CancelButton = _cancel;
        foreach (var control in PageControls()) control.Visible = false;
    }

    private static void ShowControls(params Control[] controls)
    {
        foreach (var control in controls) control.Visible = true;
    }

    private void ShowInstalling(string logFile)
    {
        _logFile = logFile;
        HideScreens();
        _page = Page.Installing;
        // Reset so a cancel from an earlier run doesn't abort this one through the progress
        // callback.
        _cancelRequested = false;
        _status.Text = "Installing OblaLor";
        _step.Text = "This only takes a few minutes. Please keep your computer on until complete.";
        _bar.Reset();
        // StatusFor(0, 1) yields "Copying files…", matching the state before any step completes.
        _statusLine.Reset(StatusFor(0, 1));
        _cancel.Text = "Cancel";
        _cancel.Enabled = true;
        ShowControls(_status, _step, _tour, _bar, _statusLine, _cancel);
        _tour.Start();
        // Clears focus so no button from the previous screen keeps it.
        ActiveControl = null;
        PerformLayout();
    }

    private void ShowUninstalling(string logFile)
    {
        _logFile = logFile;
        HideScreens();
        _page = Page.Uninstalling;
        _cancelRequested = false;
        _status.Text = "Uninstalling OblaLor";
        _step.Text = "OblaLor is being uninstalled. Don’t turn off your computer.";
        _bar.Reset();
        _statusLine.Reset("Removing OblaLor…");
        _cancel.Text = "Cancel";
        _cancel.Enabled = true;
        ShowControls(_status, _step, _bar, _statusLine, _cancel);
        ActiveControl = null;
        PerformLayout();
    }

    private void ShowUninstalled()
    {
        // Calls no HideScreens, so the bar and status line stay and only Cancel gives way to
        // Close. _page stays Uninstalling, so Working is still true; OnFormClosing only blocks a
        // close while _running is also set.
        _page = Page.Uninstalling;
        _status.Text = "OblaLor is uninstalled";
        _step.Text = "The OblaLor desktop app and Office add-ins were removed from this computer.";
        _bar.SetSteps(1, 1);
        _statusLine.Show("OblaLor is uninstalled");
        _cancel.Visible = false;
        _close.Text = "Close";
        _close.Visible = true;
        PerformLayout();
        _close.Focus();
    }

    private void ShowInstallProgress(int completed, int total)
    {
        _bar.SetSteps(completed, total);
        _statusLine.Show(StatusFor(completed, total));
    }

    /// <summary>
    /// With total = 5, completed 0 gives "Copying files…", 1 to 3 give "Setting up…", and 4 or 5
    /// give "Almost done…"; with total = 1 the middle text never appears.
    /// </summary>
    private static string StatusFor(int completed, int total) =>
        completed == 0 ? "Copying files…" : completed < total - 1 ? "Setting up OblaLor…" : "Almost done…";

    private void ShowInstalled()
    {
        Result = 0;
        HideScreens();
        _page = Page.Installed;
        // Fresh installs get the plain heading; in Modify mode, _repairing picks between the
        // repaired and changes-applied wording.
        _status.Text = _mode != SetupMode.Modify ? "OblaLor is installed"
            : _repairing ? "OblaLor was repaired" : "Your changes were applied";
        _step.Text = "You’re ready to go. Open OblaLor to sign in and get started.";
        ShowControls(_status, _step, _tour, _installedList, _getStarted);
        _tour.Start();
        _installedList.Start();
        PerformLayout();
        // Delays in seconds stagger the fade-ins; the button only fades, while the others also
        // rise.
        Reveal((_status, 0.10f, true), (_step, 0.18f, true), (_tour, 0.30f, true), (_installedList, 0.40f, true), (_getStarted, 0.55f, false));
        _getStarted.Focus();
    }

    private void ShowInstallFailure() => ShowInstallFailure(
        "OblaLor couldn’t be installed",
        "Something went wrong and the installation didn’t finish. Nothing was changed on your computer. Try again, or contact support.");

    private void ShowDownloadFailure(DownloadException failure)
    {
        // Display must be non-empty, because several messages capitalize it with wanted[0].
        var wanted = failure.Wanted.Display;
        switch (failure.Problem)
        {
            case DownloadProblem.NoRelease:
                // An unavailable channel is the one case that offers the channel picker instead of
                // Try again.
                ShowBlocked(char.ToUpperInvariant(wanted[0]) + wanted[1..] + " isn’t available",
                    "Software Centre has no " + failure.Wanted.Channel + " release of " + wanted +
                    ". Nothing was changed on your computer.\n\nChoose another channel, then try again.",
                    "Choose another channel", () => { _showChannels = true; ShowPicker(); });
                break;
            case DownloadProblem.Offline:
            case DownloadProblem.Gone:
                ShowInstallFailure("OblaLor couldn’t be downloaded",
                    "Setup couldn’t download " + wanted + " from " + RemoteSetup.Host +
                    ". Nothing was changed on your computer. Check your internet connection, then try again.");
                break;
            case DownloadProblem.Damaged:
                ShowInstallFailure("OblaLor couldn’t be downloaded",
                    char.ToUpperInvariant(wanted[0]) + wanted[1..] + " didn’t download properly. Nothing was changed on your computer. Try again, or contact support.");
                break;
            case DownloadProblem.Untrusted:
                ShowInstallFailure("OblaLor couldn’t be installed", "The download of " + wanted +
                    " isn’t signed by OblaLor, so setup didn’t use it. Nothing was changed on your computer. Contact support.");
                break;
            default:
                // Unknown problem values throw rather than showing a wrong message.
                throw new InvalidEnumArgumentException(nameof(failure.Problem), (int)failure.Problem, typeof(DownloadProblem));
        }
    }

    // The window's two buttons swap: secondary labeled Close, primary becomes Try again.
    private void ShowInstallFailure(string heading, string body)
    {
        HideScreens();
        _page = Page.Failed;
        _status.Text = heading;
        _step.Text = body;
        _cancel.Text = "Close";
        _cancel.Enabled = true;
        _install.Text = "Try again";
        _install.Enabled = true;
        ShowControls(_status, _step, _cancel, _install);
        PerformLayout();
        // Both buttons fade in together at 0.55 s without rising, after the text.
        Reveal((_status, 0.10f, true), (_step, 0.18f, true), (_cancel, 0.55f, false), (_install, 0.55f, false));
        _install.Focus();
    }

    private void ShowRollbackIncomplete()
    {
        // Result is set to 0 here, as on the installed screen.
        Result = 0;
        ShowBlocked("OblaLor couldn’t be installed",
            "We removed most of what was added, but a few files couldn’t be removed. They’ll be cleaned up automatically the next time you sign in.",
            "Close", Close);
        // These overrides come after ShowBlocked so they replace what it set up: the secondary
        // button opens the log, and Escape triggers the primary Close.
        _cancel.Text = "View log";
        _blockedSecondary = OpenLog;
        CancelButton = _install;
        PerformLayout();
    }

    private void ShowDetails()
    {
        // Built once, so the text shown and the text copied are the same.
        var details = InstalledVersions.Text(Product.SuiteVersion(), Machine.Load(Catalog.MachineArch()));
        ShowBlocked("OblaLor details", details,
            "Copy details", () =>
            {
                Clipboard.SetText(details);
                // Relabels the primary button as feedback; the copy action stays attached, so
                // pressing again copies again.
                _install.Text = "Copied";
                _install.Invalidate();
                PerformLayout();
            });
        _cancel.Text = "Back";
        // Back returns to the picker through the blocked-screen secondary action.
        _blockedSecondary = ShowPicker;
        PerformLayout();
    }

    private void OpenLog()
    {
        // Does nothing when no log was written yet.
        if (_logFile is null || !File.Exists(_logFile)) return;
        try
        {
            // Quoting the path keeps a path with spaces as one argument; a failed start is logged
            // instead of thrown.
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _logFile + "\"") { UseShellExecute = false });
        }
        catch (Win32Exception exception)
        {
            Log("Couldn't open the log: " + exception.Message);
        }
    }

    /// <summary>
    /// The flag is read by the progress callback, which throws on the next report; disabling the
    /// button blocks repeat requests, and a running download is cancelled through its token.
    /// </summary>
    private void RequestCancel()
    {
        _cancelRequested = true;
        _cancel.Enabled = false;
        _downloadCancel?.Cancel();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Signals work tied to _closing to stop once the window is gone.
        _closing.Cancel();
        base.OnFormClosed(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close during install or uninstall becomes a cancel; closes from code or from
        // Windows proceed.
        if (_running && Working && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            RequestCancel();
        }
        base.OnFormClosing(e);
    }

    private void GetStarted()
    {
        var oblaLor = Catalog.Apps.First(app => app.App == "oblalor-desktop");
        try
        {
            // Starts the installed app from the "current" folder under the user's local app data;
            // failures to start are logged.
            Host().Start(Path.Combine(Machine.LocalAppData, oblaLor.VelopackRoot, "current", oblaLor.Exe));
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Closing is part of the job either way.
            Log("Couldn't open OblaLor: " + exception.Message);
        }
        // Closes whether or not the app started.
        Close();
    }

    private float ArrangeInstalling(float y, float contentWidth)
    {
        // Measures text height at the pixel width between the rounded left and right content
        // edges.
        var width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        y = Stack(_status, y, contentWidth, _status.HeightFor(width)) + 16;
        y = Stack(_step, y, contentWidth, _step.HeightFor(width)) + 32;
        // Fixed heights and gaps for the tour, the 4-unit bar and the status line; the returned y
        // leaves 16 units below.
        y = Stack(_tour, y, contentWidth, 146) + 32;
        y = Stack(_bar, y, contentWidth, 4) + 10;
        y = Stack(_statusLine, y, contentWidth, 22);
        return y + 16;
    }

    private float ArrangeInstalled(float y, float contentWidth)
    {
        var width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        y = Stack(_status, y, contentWidth, _status.HeightFor(width)) + 16;
        // Tighter gaps than the installing layout make room for the installed list, which is 83
        // units tall.
        y = Stack(_step, y, contentWidth, _step.HeightFor(width)) + 11.5f;
        y = Stack(_tour, y, contentWidth, 146) + 14;
        y = Stack(_installedList, y, contentWidth, 83);
        return y + 10.5f;
    }

    private float ArrangeFailed(float y, float contentWidth)
    {
        var width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        y = Stack(_status, y, contentWidth, _status.HeightFor(width)) + 16;
        y = Stack(_step, y, contentWidth, _step.HeightFor(width));
        return y + 16;
    }

    private float Stack(Control control, float y, float width, float height)
    {
        // The rise offset shifts only where this control is drawn; the returned y ignores it, so
        // controls below don't move during a reveal.
        Place(control, ContentLeft, y + Rise(control), width, height);
        return y + height;
    }

    private void Reveal(params (Control Control, float Delay, bool Rises)[] items)
    {
        // With animations off, nothing fades, so controls appear at once.
        if (!AnimationsOn()) return;
        _reveals = items;
        _revealClock.Restart();
        StepReveal();
        _revealTimer.Start();
    }

    private float RevealProgress(float delay)
    {
        var seconds = _revealClock.Elapsed.TotalSeconds;
        // Each control takes 0.6 s from its own delay; with delay 0.10 at 0.40 s, x = 0.5 before
        // easing.
        var x = Progress(seconds, delay, RevealSeconds);
        return EaseOut(x);
    }

    private void StepReveal()
    {
        var settled = true;
        foreach (var (control, delay, _) in _reveals)
        {
            var fade = RevealProgress(delay);
            // Settles only when every control has reached full opacity; each listed control must
            // implement IFades, or the cast throws.
            settled &= fade >= 1;
            ((IFades)control).Fade = fade;
        }
        if (settled) EndReveal();
        else PerformLayout();
    }

    private void EndReveal()
    {
        _revealTimer.Stop();
        foreach (var (control, _, _) in _reveals) ((IFades)control).Fade = 1;
        // Emptying the list also makes Rise return 0 for every control.
        _reveals = System.Array.Empty<(Control, float, bool)>();
        PerformLayout();
    }

    private float Rise(Control control)
    {
        foreach (var (target, delay, rises) in _reveals)
            if (ReferenceEquals(target, control) && rises) return RevealRise * (1 - RevealProgress(delay));
        return 0;
    }

    /// <summary>
    /// A fast start with a long gentle finish, used for reveals.
    /// </summary>
    private static float EaseOut(float x) => CubicBezier(0.22f, 1f, 0.36f, 1f, x);

    private static float EaseInOut(float x) => CubicBezier(0.45f, 0f, 0.55f, 1f, x);

    // Standard CSS cubic-bezier evaluation: bisect the curve's x, then return its y.
    private static float CubicBezier(float x1, float y1, float x2, float y2, float x)
    {
        // Bezier coordinate at parameter y, with endpoints fixed at 0 and 1.
        static float Sample(float first, float second, float y)
        {
            var inverse = 1 - y;
            return 3 * first * inverse * inverse * y + 3 * second * inverse * y * y + y * y * y;
        }
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        var low = 0f;
        var high = 1f;
        var value = x;
        // The curve's x rises steadily with the parameter when x1 and x2 lie in [0, 1], so 24
        // halvings pin the parameter to about 6e-8, within float precision.
        for (var i = 0; i < 24; i++)
        {
            value = (low + high) / 2;
            if (Sample(x1, x2, value) < x) low = value; else high = value;
        }
        return Sample(y1, y2, value);
    }

    // 0 until `start`, then linear over `seconds`, clamped.
    private static float Progress(double elapsed, double start, double seconds) =>
        (float)Math.Clamp((elapsed - start) / seconds, 0, 1);

    /// <summary>
    /// dot runs from 0 to 1 and grows the fill from 88% to 100% of the 20-unit circle while fading
    /// it in. tick runs from 0 to 1 and is the fraction of the check-mark stroke drawn.
    /// </summary>
    private static void DrawCheck(Graphics graphics, PointF origin, float scale, float dot, float tick)
    {
        using (var ring = new Pen(Hairline, Border * scale))
            graphics.DrawEllipse(ring, origin.X + 0.75f * scale, origin.Y + 0.75f * scale, 18.5f * scale, 18.5f * scale);
        if (dot > 0)
        {
            var size = 20 * (0.88f + 0.12f * dot) * scale;
            var inset = (20 * scale - size) / 2;
            using var fill = new SolidBrush(Faded(Ink, dot));
            graphics.FillEllipse(fill, origin.X + inset, origin.Y + inset, size, size);
        }
        if (tick <= 0) return;
        var points = Tick.Select(point => new PointF(origin.X + point.X * scale, origin.Y + point.Y * scale)).ToArray();
        var first = Distance(points[0], points[1]);
        // The length to draw is split across the two segments: when it fits within the first, only
        // part of that segment is drawn; otherwise the first is whole and the rest goes along the
        // second.
        var drawn = tick * (first + Distance(points[1], points[2]));
        var stroke = drawn <= first
            ? new[] { points[0], Along(points[0], points[1], drawn / first) }
            : new[] { points[0], points[1], Along(points[1], points[2], (drawn - first) / Distance(points[1], points[2])) };
        using var pen = new Pen(Color.White, 1.7f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(pen, stroke);
    }

    private static float Distance(PointF from, PointF to) =>
        MathF.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));

    private static PointF Along(PointF from, PointF to, float amount) =>
        new(from.X + (to.X - from.X) * amount, from.Y + (to.Y - from.Y) * amount);

    /// <summary>
    /// Scales the existing alpha; opacity 0.5 on opaque Ink gives alpha 128.
    /// </summary>
    private static Color Faded(Color color, float opacity) =>
        Color.FromArgb((int)Math.Round(Math.Clamp(opacity, 0f, 1f) * color.A), color);

    /// <summary>
    /// Paints white over the control so it looks faded; fade 0.25 gives a veil with alpha 191.
    /// </summary>
    private static void PaintVeil(Graphics graphics, Rectangle bounds, float fade)
    {
        if (fade >= 1) return;
        using var veil = new SolidBrush(Faded(Color.White, 1 - fade));
        graphics.FillRectangle(veil, bounds);
    }

    private static void FillOrange(Graphics graphics, RectangleF bounds, float radius)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The radius is capped at half the width so a short fill still draws as a rounded shape.
        using var path = RoundedRect(bounds, Math.Min(radius, bounds.Width / 2));
        // The gradient rectangle is widened by half a unit on each side so the edge pixels don't
        // pick up GDI+'s wrapped gradient color.
        using var brush = new LinearGradientBrush(RectangleF.Inflate(bounds, 0.5f, 0), Orange, Amber, LinearGradientMode.Horizontal);
        graphics.FillPath(brush, path);
    }

    private static readonly Artwork OblaLorArt = new("OblaLor.Setup.oblalor-mark.svg", new RectangleF(0.166f, -2.5f, 14.667f, 20f), new RectangleF(-10.32f, -12f, 18.76f, 25.58f), 5);
    private static readonly Artwork WordArt = new("OblaLor.Setup.word-mark.svg", new RectangleF(0f, 0f, 29f, 27f), new RectangleF(-14.63f, -13.36f, 29f, 27f), 0);
    private static readonly Artwork OutlookArt = new("OblaLor.Setup.outlook-mark.svg", new RectangleF(0f, 0f, 31f, 30f), new RectangleF(-15.48f, -14.609f, 31f, 30f), 0);
}
