/*
 * Drives the setup window from the checking screen to the app picker, one screen at a time.
 * RunChecks first finishes any rollback an interrupted install left behind, then walks the check
 * list in order, holding each row on screen, and stops at the first failure to show a blocker
 * screen. Blocker screens offer either a retry, which reloads the snapshot and starts the checks
 * again, or a download of a matching installer, which hands that file back and closes the form.
 * The _page field is the shared state every await is checked against, so a screen change or a
 * closed window makes a running sequence quit instead of drawing over the new screen.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

// The whole setup in one window: install, repair and uninstall are the same screens
// with different words.
internal sealed partial class SetupForm : Form
{
    /// <summary>
    /// Used both to run the checks and to claim the setup lock before a rollback or a repair or
    /// uninstall retry.
    /// </summary>
    private readonly IPreflightHost _preflight;
    /// <summary>
    /// The action for the blocker screen's main button, replaced each time ShowBlocked runs.
    /// </summary>
    private Action? _blockedAction;
    /// <summary>
    /// The last blocker shown, kept so a failed download can bring back the same blocker screen.
    /// </summary>
    private Blocker _blocker;
    private Action? _blockedSecondary;

    // Design space (772 × 496).
    private const float DesignWidth = 772f, DesignHeight = 496f;
    private const float Border = 1.5f;
    private const float TitleHeight = 36f;
    private const float FooterHeight = 80f;
    private const float ContentLeft = 33.5f;
    private const float Grip = 6f; // outer dead zone where the edge resizes
    private const float LogMinimum = 120f;

    // The window controls, as normalized paths: minimize, maximize, dismiss.
    private const string MinimizeGlyph = "M0 0.5C0 0.224 0.224 0 0.5 0H13.5C13.776 0 14 0.224 14 0.5C14 0.776 13.776 1 13.5 1H0.5C0.224 1 0 0.776 0 0.5Z";
    private const string MaximizeGlyph = "M0 2C0 0.895 0.895 0 2 0H12C13.105 0 14 0.895 14 2V12C14 13.105 13.105 14 12 14H2C0.895 14 0 13.105 0 12V2ZM2 1C1.448 1 1 1.448 1 2V12C1 12.552 1.448 13 2 13H12C12.552 13 13 12.552 13 12V2C13 1.448 12.552 1 12 1H2Z";
    private const string DismissGlyph = "M0.089 0.216L0.146 0.146C0.32 -0.027 0.589 -0.046 0.784 0.089L0.854 0.146L6 5.293L11.146 0.146C11.32 -0.027 11.589 -0.046 11.784 0.089L11.854 0.146C12.027 0.32 12.046 0.589 11.911 0.784L11.854 0.854L6.707 6L11.854 11.146C12.027 11.32 12.046 11.589 11.911 11.784L11.854 11.854C11.68 12.027 11.411 12.046 11.216 11.911L11.146 11.854L6 6.707L0.854 11.854C0.68 12.027 0.411 12.046 0.216 11.911L0.146 11.854C-0.027 11.68 -0.046 11.411 0.089 11.216L0.146 11.146L5.293 6L0.146 0.854C-0.027 0.68 -0.046 0.411 0.089 0.216Z";
    // The checkmark of the picker rows and the checked box, and the dropdown's chevron,
    // as normalized paths.
    private const string CheckmarkGlyph = "M11.614 0.157C11.803 0.358 11.794 0.674 11.593 0.864L3.663 8.338C3.426 8.561 3.053 8.555 2.824 8.322L0.144 5.602C-0.05 5.405 -0.048 5.089 0.149 4.895C0.346 4.701 0.662 4.703 0.856 4.9L3.262 7.342L10.907 0.136C11.108 -0.053 11.424 -0.044 11.614 0.157Z";
    private const string ChevronGlyph = "M0.146 0.146C0.342 -0.049 0.658 -0.049 0.854 0.146L5 4.293L9.146 0.146C9.342 -0.049 9.658 -0.049 9.854 0.146C10.049 0.342 10.049 0.658 9.854 0.854L5.354 5.354C5.158 5.549 4.842 5.549 4.646 5.354L0.146 0.854C-0.049 0.658 -0.049 0.342 0.146 0.146Z";

    private readonly float _scale;
    private readonly Bitmap _mark;
    private readonly GlyphButton[] _windowButtons;

    private const string Heading = "OblaLor for Windows";
    private const string Subtitle = "Your legal workspace on your desktop and inside Word.";

    /// <summary>
    /// Cleared whenever the picker is shown, so each visit to the picker starts out not repairing.
    /// </summary>
    private bool _repairing;
    private bool _arranging;
    private bool _dwmCorners;
    private ShadowWindow? _shadow;

    private const double BorderTurnSeconds = 12;
    private bool _showChannels;
    private Snapshot _snapshot;
    private Page _page;
    private float _logTop;
    /// <summary>
    /// Set only on the first run of the checks, so later retries keep writing to the same log path.
    /// </summary>
    private string? _logFile;
    private readonly SetupMode _mode;
    private UninstallRun? _uninstall;
    /// <summary>
    /// Called again on each install-mode retry, so a retry sees the machine as it is now rather
    /// than as it was at launch.
    /// </summary>
    private readonly Func<Snapshot> _load;
    private readonly Action<InstallRequest, IInstallerHost> _run;
    /// <summary>
    /// Null means the local check order is used, which has no Software Centre step.
    /// </summary>
    private readonly RemoteSetup? _remote;
    private readonly bool _insideMsi;
    private CancellationTokenSource? _downloadCancel;

    private const float DownloadShare = 0.5f;

    private const float RevealSeconds = 0.6f;
    private const float RevealRise = 8f;

    /// <summary>
    /// Marked volatile so a write on one thread is seen by reads on other threads without locking.
    /// </summary>
    private volatile bool _cancelRequested;
    private bool _running;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(int action, int param, ref bool value, int winIni);

    /// <summary>
    /// Only adds the check list to the form; its rows are filled in later by ShowChecking.
    /// </summary>
    private void BuildChecks()
    {
        Controls.Add(_checks);
    }

    private static string CheckLabel(Check check) => check switch
    {
        Check.ComputerType => "Computer type",
        Check.InstallerFiles => "Installer files",
        Check.DiskSpace => "Free disk space",
        Check.OtherSetup => "No other setup running",
        Check.SoftwareCentre => "Software Centre",
        _ => throw new InvalidEnumArgumentException(nameof(check), (int)check, typeof(Check)),
    };

    /// <summary>
    /// The loop in RunChecks dereferences _remote for the Software Centre step, so that check must
    /// only appear in the remote order.
    /// </summary>
    private Check[] CheckOrder => _remote is null ? Preflight.Order : Preflight.RemoteOrder;

    private static string ArchName(string arch) => arch == "arm64" ? "ARM" : "x64";

    /// <summary>
    /// The value below is the byte count in millions. Under a thousand it rounds to tens of MB, and
    /// 123,456,789 bytes gives 130 MB rounded up or 120 MB rounded down. Above that it rounds to
    /// tenths of a GB, and 2,345,000,000 bytes gives 2.4 GB or 2.3 GB.
    /// </summary>
    private static string SizeText(long bytes, bool roundUp)
    {
        double tenths = bytes / 1e6;
        if (tenths < 1000)
        {
            double rounded = roundUp ? Math.Ceiling(tenths / 10) : Math.Floor(tenths / 10);
            // The floor of 1 keeps anything under 10 MB from showing as 0 MB when rounded down.
            return $"{Math.Max(rounded, 1) * 10:0} MB";
        }

        double hundredths = roundUp ? Math.Ceiling(tenths / 100) : Math.Floor(tenths / 100);
        return $"{hundredths / 10:0.#} GB";
    }

    private void ShowChecking()
    {
        HideScreens();
        _page = Page.Checking;
        _status.Text = "Checking your computer";
        _step.Text = "Making sure OblaLor will run properly here. This only takes a moment.";
        // Resets the list with one row per check, in the same order the loop in RunChecks will
        // tick them.
        _checks.Reset([.. CheckOrder.Select(CheckLabel)]);
        _cancel.Text = "Cancel";
        _cancel.Enabled = true;
        ShowControls(_status, _step, _checks, _cancel);
        ActiveControl = null;
        PerformLayout();
    }

    // The checks run one at a time. Each check is held on screen for a moment so the eye
    // tracks it instead of the list blinking through.
    private async Task RunChecks()
    {
        _logFile ??= Path.Combine(Product.UpdaterDirectory, "logs", "setup.log");
        Reveal(
            (_status, 0.1f, true),
            (_step, 0.18f, true),
            (_checks, 0.3f, true),
            (_cancel, 0.55f, false));

        // The rollback may reload the snapshot, so it runs before the snapshot's manifest is read.
        // Because the user can leave the screen during this wait, the page is checked again
        // afterwards.
        await FinishEarlierRollback();
        if (IsDisposed || _page != Page.Checking)
        {
            return;
        }

        var bundle = _snapshot?.Manifest;
        string machineArch = Catalog.MachineArch();
        // A machine with something installed and nothing left to change never runs the checks.
        if (AlreadyInstalled(bundle, machineArch))
        {
            ShowPicker();
            return;
        }

        var request = CurrentRequest();
        // Only the apps the plan would install or repair go to the checks, so apps being kept add
        // nothing to the disk space needed.
        string[] toInstall = [.. Catalog.Apps.Where(app =>
            InstallPlan.Decide(request, app) is AppAction.Install or AppAction.Update)
            .Select(app => app.App)];
        var order = CheckOrder;
        for (int i = 0; i < order.Length; i++)
        {
            var check = order[i];
            _checks.SetChecking(i);
            CheckResult result;
            // Taken fresh on each pass so the thread-pool lambda captures this pass's manifest.
            // The Software Centre step reassigns bundle, and the checks after it then work against
            // the manifest it resolved.
            BundleManifest? manifest = bundle;
            Stopwatch started = Stopwatch.StartNew();
            // The Software Centre step is async on its own, and the other-setup check runs on the
            // UI thread. Every other check goes to the thread pool so the window keeps painting.
            if (check == Check.SoftwareCentre)
            {
                var done = await CheckSoftwareCentre(_remote!, request, machineArch);
                result = done.Result;
                bundle = done.Manifest;
            }
            else if (check == Check.OtherSetup)
            {
                result = RunCheck(check, manifest, machineArch, toInstall);
            }
            else
            {
                result = await Task.Run(() => RunCheck(check, manifest, machineArch, toInstall));
            }

            // Fast checks wait out the rest of CheckHold, so every row stays visible for at least
            // that long, and a check that ran longer adds no delay.
            var remaining = CheckHold - started.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }

            // The awaits above let the user cancel or the form close, so nothing more is drawn
            // unless the checking screen is still current.
            if (IsDisposed || _page != Page.Checking)
            {
                return;
            }

            // The first failing check ends the run, and the checks after it are never started.
            if (!result.Passed)
            {
                ShowBlocker(result);
                return;
            }

            // The other-setup row shows an empty detail, and the disk row shows free space rounded
            // down.
            _checks.SetDone(i, check switch
            {
                Check.ComputerType => ArchName(machineArch),
                Check.InstallerFiles => "Verified",
                Check.DiskSpace => SizeText(result.FreeBytes, false) + " free",
                Check.OtherSetup => "",
                Check.SoftwareCentre => "Connected",
                _ => throw new InvalidEnumArgumentException(nameof(check), (int)check, typeof(Check)),
            });
        }

        // The list stays on screen for twice the usual hold before moving on, so the last row is
        // seen as done.
        await Task.Delay(CheckHold * 2);
        if (!IsDisposed && _page == Page.Checking)
        {
            ShowPicker();
        }
    }

    // The Software Centre check: look up what each wanted app needs on the feed and keep
    // the files found; they make up the manifest for this machine. Returns the check's
    // result along with that manifest.
    private async Task<(CheckResult Result, BundleManifest? Manifest)> CheckSoftwareCentre(
        RemoteSetup remote,
        InstallRequest request,
        string machineArch)
    {
        // Only the apps this install wants are looked up.
        var files = new List<RemoteFile>();
        var result = new CheckResult(Blocker.None, 0, 0, null);
        // Reported in the log only and null when the process path is unknown, so the lookup never
        // depends on it.
        string? version = Environment.ProcessPath is { } own
            ? FileVersionInfo.GetVersionInfo(own).ProductVersion
            : null;
        Log($"Checking Software Centre (live) at {RemoteSetup.Host} for {machineArch}. " +
            $"Setup {SetupVersion.Show(version)}");
        try
        {
            // Each wanted app is resolved in its own call, so a package missing from the feed for
            // one app is logged and skipped while the rest are still looked up.
            foreach (var wanted in remote.Wanted(request))
            {
                try
                {
                    Log($"Looking up {wanted.Display} ({wanted.App}) on {wanted.Channel}");
                    var resolved = await remote.Resolve([wanted], _closing.Token);
                    files.AddRange(resolved);
                    foreach (var file in resolved)
                    {
                        Log($"{wanted.Display}: {file.Version}, {file.FileName}, {file.Size:N0} bytes");
                    }
                }
                catch (DownloadException e) when (e.Problem == DownloadProblem.NoRelease)
                {
                    Log(e.Message);
                }
            }
        }
        catch (DownloadException e)
        {
            Log(e.Message);
            // Any other download failure stops the lookups and fails the check, but the files
            // already found are still returned.
            result = new CheckResult(Blocker.Offline, 0, 0, e.Message);
        }
        catch (OperationCanceledException)
        {
            // Closing mid-check: the form will be gone before this is shown.
        }

        // A cancelled lookup still returns a passed result with whatever files were resolved
        // before the cancel.
        return (result, RemoteInstall.Manifest(files, machineArch));
    }

    // A rollback left by an earlier install that was stopped short is finished first,
    // if this setup can claim the setup lock.
    private async Task FinishEarlierRollback()
    {
        string updater = Product.UpdaterDirectory;
        try
        {
            // The check that a rollback is pending touches disk, so it runs on the thread pool.
            if (!await Task.Run(() => Rollback.Pending(updater, Host())))
            {
                return;
            }

            // Without the lock the leftover rollback is left alone, and the rest of the checks go
            // ahead.
            if (!_preflight.ClaimSetupLock())
            {
                return; // another setup is running
            }

            Log("An earlier install didn't finish");
            await Task.Run(() => Rollback.Undo(updater, Host()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log("Couldn't finish the earlier install's rollback: " + e.Message);
            return;
        }

        // The snapshot is reloaded only after a rollback actually ran, because that is the only
        // path here that changes what is installed.
        if (!IsDisposed)
        {
            ApplySnapshot();
        }
    }

    // Everything this machine needs is already installed: skip the checks and go
    // straight to the picker.
    private bool AlreadyInstalled(BundleManifest? bundle, string machineArch) => (bundle?.Arch is null || bundle.Arch == machineArch)
            && _snapshot?.Installed.Count > 0
            && NothingToDo(CurrentRequest());

    // One check against the machine and the apps this setup is installing.
    private CheckResult RunCheck(Check check, BundleManifest? bundle, string machineArch, IReadOnlyCollection<string> toInstall)
    {
        // Expected file and argument errors below turn into a pass. Any other exception is not
        // caught here and leaves the method.
        try
        {
            var result = Preflight.Run(check, bundle, machineArch, toInstall, Product.UpdaterDirectory, _preflight);
            if (result.Blocker == Blocker.None)
            {
                return result;
            }

            switch (result.Blocker)
            {
                case Blocker.WrongVersion:
                    Log("This installer carries the " + bundle?.Arch + " apps and this computer is " + machineArch);
                    break;
                case Blocker.Damaged:
                    // The list of damaged files is worked out again just for the log line.
                    Log("Missing or changed: " + string.Join(", ", Preflight.DamagedFiles(bundle!, Product.UpdaterDirectory, _preflight)));
                    break;
                case Blocker.DiskSpace:
                    Log($"Needs {result.NeededBytes:N0} bytes and {result.FreeBytes:N0} are free");
                    break;
                case Blocker.Busy:
                    Log("Another OblaLor setup is running");
                    break;
                case Blocker.Offline:
                    Log(result.Detail ?? "Software Centre couldn't be reached");
                    break;
                default:
                    throw new InvalidEnumArgumentException(nameof(result.Blocker), (int)result.Blocker, typeof(Blocker));
            }

            return result;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A check that can't be run doesn't block the install.
            Log("Couldn't check " + CheckLabel(check).ToLowerInvariant() + ": " + e.Message);
            return new CheckResult(Blocker.None, 0, 0, null);
        }
    }

    #region Other ways to get OblaLor

    private void ShowBlocker(CheckResult result)
    {
        string machineArch = Catalog.MachineArch();
        // With no manifest the bundle is taken to match the machine, so the messages name the
        // machine's architecture.
        string bundleArch = _snapshot?.Manifest?.Arch ?? machineArch;
        _blocker = result.Blocker;
        switch (result.Blocker)
        {
            case Blocker.WrongVersion:
                ShowBlocked(
                    "Let’s get you a different version",
                    $"This version of OblaLor is built for {ArchName(bundleArch)} PCs. " +
                    $"This computer is {ArchName(machineArch)}, so it needs a different version. You can download it below.",
                    "Download for this computer",
                    () => Download(machineArch));
                break;
            case Blocker.Damaged:
                ShowBlocked(
                    "This installer is damaged",
                    "Some of its files are missing or didn’t download properly. Nothing has been changed.\n\n" +
                    "Download OblaLor again and open the new installer.",
                    "Download again",
                    () => Download(bundleArch));
                break;
            case Blocker.DiskSpace:
                ShowBlocked(
                    "Not enough space to install OblaLor",
                    $"OblaLor needs about {SizeText(result.NeededBytes, true)} of free space, " +
                    $"and this computer has {SizeText(result.FreeBytes, false)}. Nothing has been changed.\n\n" +
                    "Free up some space, then try again.",
                    "Try again",
                    CheckAgain);
                break;
            case Blocker.Busy:
                ShowBlocked(
                    "OblaLor is already being set up",
                    "Another OblaLor install or uninstall is running on this computer. Nothing has been changed.\n\n" +
                    "Wait for it to finish, then try again.",
                    "Try again",
                    CheckAgain);
                break;
            case Blocker.Offline:
                ShowBlocked(
                    "Can’t reach Software Centre",
                    $"OblaLor downloads from {RemoteSetup.Host}, and setup couldn’t reach it. Nothing has been changed.\n\n" +
                    "Check your internet connection, then try again.",
                    "Try again",
                    CheckAgain);
                break;
            case Blocker.None:
                // Callers only pass failed results, so a passed one has no screen to show.
                throw new ArgumentException("A passed check has no screen", nameof(result));
            default:
                throw new InvalidEnumArgumentException(nameof(result.Blocker), (int)result.Blocker, typeof(Blocker));
        }
    }

    private void ShowBlocked(string heading, string body, string action, Action onAction)
    {
        HideScreens();
        _page = Page.Blocked;
        _blockedAction = onAction;
        _status.Text = heading;
        _step.Text = body;
        _cancel.Text = "Close";
        _cancel.Enabled = true;
        // The install button doubles as this screen's action button, with its action held in
        // _blockedAction.
        _install.Text = action;
        _install.Enabled = true;
        ShowControls(_status, _step, _cancel, _install);
        PerformLayout();
        Reveal((_status, 0.1f, true), (_step, 0.18f, true), (_cancel, 0.55f, false), (_install, 0.55f, false));
        _install.Focus();
    }

    private void CheckAgain()
    {
        // Repair and uninstall skip the check list on a retry, so all they need is the lock back.
        if (_mode is SetupMode.Uninstall or SetupMode.Repair)
        {
            if (_preflight.ClaimSetupLock())
            {
                ShowPicker();
            }
            else
            {
                // Something else took the lock between arriving and asking again.
                ShowBlocker(new CheckResult(Blocker.Busy, 0, 0, null));
            }
        }
        else
        {
            // Install mode reloads the snapshot first, so the checks see any space that was freed
            // or setup that has finished.
            _snapshot = _load();
            ShowChecking();
            RunChecks();
        }
    }

    // Fetches the installer for the given architecture, checks it, and closes setup so
    // that installer can be opened.
    private async Task Download(string arch)
    {
        // The URL is built from the current manifest and the architecture asked for, which is the
        // machine's for a wrong-architecture blocker and the bundle's own for a damaged installer.
        string url = Preflight.DownloadUrl(_snapshot?.Manifest, arch);
        ShowDownloading();
        try
        {
            string installer = await RightInstaller.Fetch(url, Log);
            // A file that comes back but isn't an installer is treated like a failed download and
            // goes to the catch below.
            if (!RightInstaller.IsDownloadedMsi(installer))
            {
                throw new IOException("The download is not a OblaLor installer");
            }

            bool hasConfig = File.Exists(Path.Combine(Product.UpdaterDirectory, Machine.SidecarConfigCab));
            // True only when the plan keeps every app, meaning nothing is to be installed or
            // repaired.
            bool takingUpdates = Catalog.Apps.All(app => InstallPlan.Decide(CurrentRequest(), app) == AppAction.None);
            // When the current install should not be replaced, the downloaded file is left unused
            // and the user goes to the picker.
            if (!InstallerSwitch.Replace(hasConfig, _snapshot?.Installed.Count ?? 0, takingUpdates))
            {
                Log("OblaLor is already installed, so this installer won't replace it");
                ShowPicker();
                return;
            }

            Log("The installer for this computer will open once the broken OblaLor install on this computer is removed");
            // The new installer's path and a zero result are set before Close, so whoever opened
            // the form can read them after it closes.
            ReplacementMsi = installer;
            Result = 0;
            Close();
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Log("Couldn't download the right installer: " + e.Message);
            // A failed download brings back the screen that offered it, using the saved blocker
            // with no sizes or detail.
            ShowBlocker(new CheckResult(_blocker, 0, 0, null));
        }
    }

    private void ShowDownloading()
    {
        HideScreens();
        // The download screen uses the Uninstalling page value, so the checking loop's page test
        // sends it home if it is still waiting.
        _page = Page.Uninstalling;
        _status.Text = "Downloading the right version";
        _step.Text = "This only takes a moment. The new installer will open when it’s ready.";
        _bar.Reset();
        _statusLine.Reset("Downloading…");
        ShowControls(_status, _step, _bar, _statusLine);
        ActiveControl = null;
        PerformLayout();
    }

    internal bool RemoveProductOnExit { get; private set; }
    internal string? ReplacementMsi { get; private set; }

    #endregion

    private void ShowPicker()
    {
        HideScreens();
        _page = Page.Picker;
        _cancel.Text = "Cancel";
        _cancel.Enabled = true;
        _repairing = false;
        ShowControls(_heading, _subtitle, _cancel, _install);
        // The app cards appear only when installing. The channel fields appear in both install and
        // repair, but only when channels are turned on.
        if (_mode != SetupMode.Uninstall)
        {
            if (_mode == SetupMode.Install)
            {
                ShowControls(_cards);
            }

            _channelHeading.Visible = _showChannels;
            _channelNote.Visible = _showChannels;
            foreach (var (label, box) in _channelFields)
            {
                label.Visible = _showChannels;
                box.Visible = _showChannels;
            }
        }

        // The plan is refreshed before layout so the picker's text and button match the current
        // choices when it is first drawn.
        RefreshPlan();
        PerformLayout();
    }

    // The checking screen: the status text on top, the line below it, then the check list.
    private float ArrangeChecking(float y, float contentWidth)
    {
        // The width is taken between the content's two edges in the same units the controls are
        // placed in, so each label's height is worked out at the width it will actually get.
        int width = Px(ContentLeft + contentWidth) - Px(ContentLeft);
        y = Stack(_status, y, contentWidth, _status.HeightFor(width)) + 16;
        y = Stack(_step, y, contentWidth, _step.HeightFor(width)) + 18.5f;
        // The check list gets a fixed height whatever its rows hold, and the method returns the
        // point 16 units below it.
        y = Stack(_checks, y, contentWidth, CheckList.ListHeight);
        return y + 16;
    }
}
