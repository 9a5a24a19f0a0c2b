/*
 * Decides from the command line whether to run a console-less command (switch, stop, cleanup,
 * status, discard, silent repair, install or uninstall) or to show the setup window. Commands that
 * must not run from the updater folder first copy the executable into a uniquely named temp folder
 * and restart from there. That copy later deletes its own folder through a delayed cmd process.
 * MachinePreflight supplies the hashing, disk-space and single-instance checks that the silent
 * install needs. AppFonts registers the embedded fonts both for WinForms and for GDI, and
 * FontTables reads their advances and GPOS pair kerning straight from the font bytes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

/// <summary>
/// Machine-side checks handed to the install core: whether a file exists, hashes of downloaded
/// setups, free disk space, a single-setup lock, and removal of this installer.
/// </summary>
internal sealed class MachinePreflight : IPreflightHost
{
    /// <summary>
    /// The Local\ prefix puts the mutex in the current session's namespace, so only setups in the
    /// same sign-in session exclude each other.
    /// </summary>
    const string LockName = @"Local\AlvoNia";
    
    // This instance keeps the lock once it has it: a second setup then finds the name taken and stays out.
    Mutex? _lock;

    public bool FileExists(string path) => File.Exists(path);

    public string? Sha256(string path)
    {
        // The worker runs as administrator, so the pin isn't a convenience here: only the downloaded
        // setups can be opened as one of them, wherever the caller points this.
        if (!MachinePaths.Inside(Path.Combine(Product.UpdaterDirectory, @"setups"), path))
            return null;
        
        // `null` comes back for any file that can't be read.
        try
        {
            using var stream = File.OpenRead(path);
            // The hash is returned as Base64 of the 32 SHA-256 bytes, so it is a 44-character
            // string.
            return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Measures the drive holding the folder: the path is made absolute first, so a relative folder
    /// resolves against the current directory before its root, such as C:\, is taken.
    /// </summary>
    public long FreeBytes(string folder) => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;

    public bool ClaimSetupLock()
    {
        // Calling this again on the same instance succeeds without touching the mutex, because
        // this instance already owns it.
        if (_lock is not null)
            return true;
        
        var mutex = new Mutex(initiallyOwned: false, LockName);
        // A zero timeout makes this a test rather than a wait: if another process holds the mutex,
        // the handle is released at once and the claim fails.
        try { if (!mutex.WaitOne(0)) { mutex.Dispose(); return false; } }
        catch (AbandonedMutexException) { }                           // its owner crashed, and the lock was taken
        // The mutex is never released or disposed here, so it stays owned until the process exits.
        _lock = mutex;
        return true;
    }

    public void RemoveThisInstaller() => Program.Discard();
}

internal static class Program
{
    /// <summary>
    /// Matches only the temp folder names this program creates itself, such as OblaLorUninstall-
    /// followed by the 32 lowercase hex digits of Guid.NewGuid() formatted with "N".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex OwnCopyName = new(@"^OblaLor(Uninstall|Switch)-[0-9a-f]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    
    // -1 is ATTACH_PARENT_PROCESS, and the value is part of the Windows API.
    const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    [STAThread]
    static int Main(string[] args)
    {
        // Only the switch form needs exactly two arguments and compares case-insensitively. Every
        // other keyword below is an exact, case-sensitive match anywhere in args, and the first
        // match in this order wins.
        if (args is [var command, var target] && command.Equals("switch", StringComparison.OrdinalIgnoreCase))
            return SwitchTo(target);

        // An installer started from within another one stops every OblaLor updater, so it can replace them.
        if (args.Contains("stop"))
        {
            Product.StopUpdaters(Log);
            return 0;
        }

        // Left behind by a machine install that failed partway, where everything it touched goes back
        // to what it was.
        if (args.Contains("cleanup"))
            return Cleanup();

        if (args.Contains("status"))
            return Status(args);

        if (args.Contains("discard"))
        {
            // Run from the updater folder, this only starts a temp copy with "discard" and
            // returns. Run from that copy, it waits for the updater-folder windows to close,
            // removes the product, then schedules its own folder for deletion.
            if (!RelaunchOutsideUpdater(@"discard"))
            {
                WaitForWindows();
                Product.Remove(Log);
                DeleteOwnCopy();
            }
            return 0;
        }

        // Silent repair is handled before the mode is chosen, so "repair --silent" never reaches
        // ModifyOrInstall.
        if (args.Contains("repair") && args.Contains("--silent"))
            return InstallSilently(repair: true);

        // "uninstall" takes precedence over "modify" and "repair". Either of those two becomes
        // Modify only when the machine reports something installed, and otherwise falls back to
        // Install.
        var mode = args.Contains("uninstall") ? SetupMode.Uninstall
                 : args.Contains("modify") || args.Contains("repair") ? ModifyOrInstall()
                 : SetupMode.Install;
        
        if (mode == SetupMode.Uninstall && args.Contains("--silent"))
            return UninstallSilently();
        
        if (mode == SetupMode.Install && args.Contains("--silent"))
            return InstallSilently(repair: false);
        
        // An interactive uninstall started from the updater folder is redone from a temp copy, and
        // this process exits with 0 at once.
        if (mode == SetupMode.Uninstall && RelaunchOutsideUpdater(@"uninstall"))
            return 0;

        RemoteSetup? remote = null;
        
        if (mode == SetupMode.Install)
        {
            // A standalone setup first tries to pass control to an installed copy. If it doesn't,
            // it gets a RemoteSetup whose second argument is true only when it is both standalone
            // and slim.
            var standalone = RemoteSetup.IsBootstrap();
            if (standalone && HandOff())
                return 0;
            if (standalone || SlimInstall())
                remote = new RemoteSetup(standalone, standalone && SlimInstall());
        }
        else if (mode == SetupMode.Modify && SlimInstall())
            remote = new RemoteSetup(false, false);

        // Fonts must be loaded before SetDefaultFont, because AppFonts.Regular dereferences the
        // family that Load sets.
        ApplicationConfiguration.Initialize();
        AppFonts.Load(Resource(@"OblaLor.Setup.Satoshi-Medium.ttf"), Resource(@"OblaLor.Setup.Satoshi-Bold.ttf"));
        Application.SetDefaultFont(AppFonts.Regular(14));

        var result = 0;
        var removeSelf = false;
        string? replacement = null;
        // remote may be null, which the using statement allows. The form's results are read inside
        // the block, before remote is disposed.
        using (remote)
        {
            var form = new SetupForm(mode, null, null, null, remote, args.Contains("--msi"));
            Application.Run(form);
            // An uninstall always exits with 0, whatever the form reports.
            result = mode == SetupMode.Uninstall ? 0 : form.Result;
            removeSelf = form.RemoveProductOnExit;
            replacement = form.ReplacementMsi;
        }
        
        // The uninstall form ran from a temp copy, so that copy's folder is queued for deletion as
        // the process ends.
        if (mode == SetupMode.Uninstall)
            DeleteOwnCopy();
        
        // Started after this one exits, with "discard", which runs it as a copy outside the updater folder.
        if (removeSelf)
            Discard();
        
        // A copy of this program outside the updater folder makes the switch from there.
        if (replacement is not null)
            StartReplacement(replacement);
        
        return result;
    }

    static void StartReplacement(string msi)
    {
        var own = Environment.ProcessPath;
        // Nothing happens unless the package passes RightInstaller.IsDownloadedMsi, which SwitchTo
        // checks again in the copy.
        if (own is null || !RightInstaller.IsDownloadedMsi(msi))
            return;
        // The OblaLorSwitch- prefix matches OwnCopyName, so the copy's DeleteOwnCopy in
        // SwitchTo's finally block removes this folder afterwards.
        var folder = Path.Combine(Path.GetTempPath(), $"OblaLorSwitch-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, Path.GetFileName(own));
        File.Copy(own, copy);
        Process.Start(new ProcessStartInfo(copy) { UseShellExecute = false, ArgumentList = { "switch", msi } });
    }

    // Replaces every OblaLor install with the one in the package, started after this copy of setup has
    // left the folder it was running from.
    static int SwitchTo(string msi)
    {
        try
        {
            if (!RightInstaller.IsDownloadedMsi(msi))
            {
                SetupLog($"Refusing to switch to {msi}");
                return 1;
            }
            // Setup copies still running from the updater folder are given up to 30 seconds to
            // exit before anything is removed.
            WaitForWindows();
            
            SetupLog($"Removing every OblaLor install, then starting {msi}");
            var result = Product.ReplaceWith(msi, SetupLog);
            SetupLog(result == 0 ? "The OblaLor installer was started" : $"The OblaLor installer wasn't started: {Msiexec.Describe(result)}");
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
        {
            SetupLog(ex.Message);
            return 1;
        }
        finally { DeleteOwnCopy(); }
    }

    // A machine that already has something installed is modified rather than installed again.
    static SetupMode ModifyOrInstall()
    {
        // Any failure to read the machine state counts as nothing installed, so the program
        // installs.
        try { return Machine.Load(Catalog.MachineArch()).Installed.Count > 0 ? SetupMode.Modify : SetupMode.Install; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return SetupMode.Install; }
    }

    // Whether the machine's manifest names the slim package.
    static bool SlimInstall()
    {
        // Read failures, like a missing manifest, count as not slim.
        try { return Machine.Load(Catalog.MachineArch()).Manifest?.Slim == true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return false; }
    }

    // Hands off to the installed setup, where there is one.
    static bool HandOff()
    {
        var installed = Path.Combine(Product.UpdaterDirectory, @"AlvoNia.exe");
        // No hand-off happens unless the related-product query finds the product and the installed
        // AlvoNia.exe exists. A COM failure in the query also means this setup runs itself.
        try { if (Product.Related(UninstallRun.UpgradeCode).Count == 0 || !File.Exists(installed)) return false; }
        catch (COMException) { return false; }
        
        // Handing off to an older copy would keep the older version, so this one runs instead.
        if (SlimInstall())
        {
            var installedVersion = FileVersionInfo.GetVersionInfo(installed).ProductVersion;
            var thisVersion = Environment.ProcessPath is { } own ? FileVersionInfo.GetVersionInfo(own).ProductVersion : null;
            // Only a slim install compares versions. Otherwise the installed copy is started,
            // whatever its version.
            if (SetupVersion.InstalledIsOlder(installedVersion, thisVersion))
            {
                SetupLog($"The installed setup is {SetupVersion.Show(installedVersion)} and this one is {SetupVersion.Show(thisVersion)}, so this one runs and replaces the installed copy");
                return false;
            }
            
            SetupLog($"Handing off to the installed setup, {SetupVersion.Show(installedVersion)}. This one is {SetupVersion.Show(thisVersion)}");
        }
        
        // Main returns 0 right after this, so the installed copy started with "go" takes over
        // entirely.
        Process.Start(new ProcessStartInfo(installed, @"go") { UseShellExecute = false });
        return true;
    }

    /// <summary>
    /// The silent uninstall logs to a fixed file in the temp folder and appends, so repeated runs
    /// accumulate in one file.
    /// </summary>
    static void Log(string message) => File.AppendAllText(Path.Combine(Path.GetTempPath(), @"OblaLor-uninstall.log"), message + Environment.NewLine);

    static int UninstallSilently()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        
        try
        {
            var installed = Product.Installed();
            // Apps that block the uninstall get 30 seconds to quit. Any app still running
            // afterwards makes the run fail with 1 before anything is removed.
            var running = RunningApps.Blocking(installed.Keys);
            if (running.Count > 0)
            {
                Log($"Quitting {RunningApps.Sentence(RunningApps.Programs(running))}");
                RunningApps.Quit(running, TimeSpan.FromSeconds(30));
                
                var stillRunning = RunningApps.Blocking(running);
                if (stillRunning.Count > 0)
                {
                    Log(RunningApps.BlockedMessage(@"OblaLor", stillRunning));
                    return 1;
                }
            }

            var run = new UninstallRun(Product.UpdaterDirectory, localAppData, installed);
            // The second MachineHost argument is a callback that ignores both of its values, so
            // nothing is reported while it runs.
            run.Run(new MachineHost(Log, (_, _) => { }), false);
            return run.Finished ? 0 : 1;
        }
        catch (Exception ex) { Log(ex.Message); return 1; }
    }

    static int Cleanup()
    {
        var host = new MachineHost(SetupLog, (_, _) => { });
        
        try
        {
            var preflight = new MachinePreflight();
            // If another setup holds the lock, nothing is undone now. The cleanup is scheduled
            // again and the exit code is 1.
            if (!preflight.ClaimSetupLock())
            {
                SetupLog(@"Another OblaLor setup is running, so the cleanup waits for the next sign-in");
                host.ScheduleCleanup(true);
                return 1;
            }

            SetupLog(@"Removing what a failed install left behind");
            // The exit code is 0 only when Rollback.Undo returns an empty collection.
            return Rollback.Undo(Product.UpdaterDirectory, host).Count == 0 ? 0 : 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { SetupLog(ex.Message); return 1; }
    }

    static int InstallSilently(bool repair)
    {
        var arch = Catalog.MachineArch();
        try
        {
            // Machine.Load is passed as a delegate, so the load runs inside SilentInstall.Run
            // rather than here. Any exception from the run is logged and turned into exit code 1.
            return SilentInstall.Run(
                () => Machine.Load(arch),
                Product.UpdaterDirectory, Machine.LocalAppData, arch,
                new MachineHost(SetupLog, (_, _) => { }), new MachinePreflight(), InstallPlan.Run,
                repair, !repair);
        }
        catch (Exception ex) { SetupLog(ex.Message); return 1; }
    }
    
    static void SetupLog(string message)
    {
        // The logs folder is created on every call, so logging works even before anything has been
        // installed there.
        var path = Path.Combine(Product.UpdaterDirectory, @"logs", @"setup.log");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, message + Environment.NewLine);
    }

    static int Status(string[] args)
    {
        // A windowed program has no console of its own, so it writes to its parent's unless its
        // output is redirected.
        if (!Console.IsOutputRedirected)
            AttachConsole(AttachParentProcess);
        
        try
        {
            var arch = Catalog.MachineArch();
            var snapshot = Machine.Load(arch);
            // --text writes the plain-text listing with a trailing newline. Without it, the JSON
            // form is written as it is returned.
            Console.Out.Write(args.Contains(@"--text")
                ? InstalledVersions.Text(Product.SuiteVersion(), snapshot) + Environment.NewLine
                : InstalledVersions.Json(Product.SuiteVersion(), snapshot));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    public static void Discard()
    {
        var own = Environment.ProcessPath;
        // Starts this same executable with "discard". From the updater folder, Main then
        // relaunches it as a temp copy.
        if (own is not null) Process.Start(new ProcessStartInfo(own, "discard") { UseShellExecute = false });
    }
    
    // Waits up to 30 seconds for the setup copies running from the updater folder to exit.
    static void WaitForWindows()
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The check is repeated every 500 ms, so it makes at most about 60 polls and then carries
        // on even if copies are still running.
        while (DateTime.UtcNow < deadline && Process.GetProcessesByName(@"AlvoNia").Any(InUpdaterFolder))
            Thread.Sleep(500);
    }

    // Whether the process runs from the updater folder.
    static bool InUpdaterFolder(Process process)
    {
        // Every process that Any evaluates is disposed here after its path is read.
        using (process)
            try
            {
                var image = process.MainModule?.FileName;
                return image is not null && MachinePaths.Inside(Product.UpdaterDirectory, image);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return false; // already exited, or another user's process without rights
            }
    }

    static bool RelaunchOutsideUpdater(string mode)
    {
        // Only these two modes are allowed, because the mode word becomes the copy's single
        // argument.
        if (mode != @"uninstall" && mode != @"discard")
            throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        
        var own = Environment.ProcessPath;
        // The executable must sit directly in the updater folder, compared case-insensitively.
        // From a subfolder or anywhere else, nothing is relaunched.
        if (own is null || !string.Equals(Path.GetDirectoryName(own), Product.UpdaterDirectory, StringComparison.OrdinalIgnoreCase))
            return false;

        // A fresh GUID gives each relaunch its own folder, whose name matches OwnCopyName so
        // DeleteOwnCopy can remove it later.
        var folder = Path.Combine(Path.GetTempPath(), $"OblaLorUninstall-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        
        var copy = Path.Combine(folder, Path.GetFileName(own));
        File.Copy(own, copy);
        
        var info = new ProcessStartInfo(copy) { UseShellExecute = false };
        switch (mode)
        {
            case @"uninstall": info.ArgumentList.Add(@"uninstall"); break;
            case @"discard": info.ArgumentList.Add(@"discard"); break;
            default: throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
        
        Process.Start(info);
        return true;
    }

    // The copy runs from its own folder, and a process can't delete the folder it's running from,
    // so the folder is removed off-process after this one exits.
    static void DeleteOwnCopy()
    {
        var folder = Path.GetDirectoryName(Environment.ProcessPath);
        // Only a folder named like OblaLorUninstall-<32 hex> or OblaLorSwitch-<32 hex>, sitting
        // directly in the temp folder, is ever deleted. Started from anywhere else, for example
        // the updater folder, this does nothing.
        if (folder is null || !OwnCopyName.IsMatch(Path.GetFileName(folder))) return;
        // GetTempPath ends with a separator, so one is appended to the parent folder before the
        // two are compared.
        if (!MachinePaths.Same(Path.GetTempPath(), Path.GetDirectoryName(folder) + Path.DirectorySeparatorChar))
            return;
        
        // The folder's path goes into a cmd line, so one holding a quote or a character cmd expands
        // is left in place.
        if (folder.IndexOfAny(['"', '%', '^', '!']) >= 0)
            return;

        // The ping waits a couple of seconds for this process to exit before the folder goes.
        Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, @"cmd.exe"),
            Arguments = $"/d /c ping -n 3 127.0.0.1 >nul & rd /s /q \"{folder}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    static byte[] Resource(string name)
    {
        // A resource name that isn't embedded throws with that name in the message.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"{name} is missing from the setup program.");
        var bytes = new byte[stream.Length];
        // The buffer is sized from the stream's length and filled completely, and a shorter stream
        // throws rather than leaving zeros at the end.
        stream.ReadExactly(bytes);
        return bytes;
    }
}

/// <summary>
/// Load must run once, before Regular, Bold or TablesFor are used.
/// </summary>
internal static class AppFonts
{
    static readonly PrivateFontCollection Collection = new();
    /// <summary>
    /// The pinned handles are never freed, so the font bytes stay at a fixed address for the life
    /// of the process.
    /// </summary>
    static readonly List<GCHandle> Pins = [];
    static readonly Dictionary<string, FontTables> Tables = [];
    static FontFamily? _regular;
    static FontFamily? _bold;

    [DllImport("gdi32.dll")]
    static extern nint AddFontMemResourceEx(nint font, uint length, nint reserved, ref uint fonts);

    public static void Load(byte[] regular, byte[] bold)
    {
        _regular = Add(regular);
        _bold = Add(bold);
        
        // FontTables are keyed by family name, so TablesFor throws KeyNotFoundException for a
        // family that wasn't loaded here.
        Tables[_regular.Name] = new FontTables(regular);
        Tables[_bold.Name] = new FontTables(bold);
    }

    public static FontTables TablesFor(FontFamily family) => Tables[family.Name];

    /// <summary>
    /// Sizes are given in pixels and converted at 96 DPI: 14 px times 0.75 gives a 10.5 pt font.
    /// </summary>
    public static Font Regular(float px) => new(_regular!, px * 0.75f, FontStyle.Regular, GraphicsUnit.Point);
    /// <summary>
    /// If the bold file's family doesn't offer a Bold style, it is used as Regular, which avoids
    /// the ArgumentException the Font constructor throws for a missing style.
    /// </summary>
    public static Font Bold(float px) => new(_bold!, px * 0.75f, _bold!.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);

    // A private collection isn't visible to GDI, so the same bytes are also added to the whole
    // process with AddFontMemResourceEx.
    static FontFamily Add(byte[] bytes)
    {
        // The new family is recognized as the one whose name wasn't in the collection before the
        // font was added, so the two fonts must have different family names.
        var before = Collection.Families.Select(family => family.Name).ToHashSet();
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        Pins.Add(pin);
        
        Collection.AddMemoryFont(pin.AddrOfPinnedObject(), bytes.Length);
        Net48.FontsAdded(Collection);
        uint installed = 0;
        // The count of fonts that GDI reports is ignored.
        AddFontMemResourceEx(pin.AddrOfPinnedObject(), (uint)bytes.Length, 0, ref installed);
        return Collection.Families.First(family => !before.Contains(family.Name));
    }
}

// A font's advances, and the pair adjustments of its GPOS `kern` feature, read from the font's bytes.
internal sealed class FontTables
{
    /// <summary>
    /// Maps a UTF-16 character to its glyph index. Characters without an entry fall back to glyph
    /// 0.
    /// </summary>
    readonly Dictionary<char, ushort> _glyphs = [];
    readonly ushort[] _advances;
    readonly byte[] _font;
    readonly List<int> _pairLookups = [];
    /// <summary>
    /// Kerning is cached by glyph pair, so two letters that share a glyph also share one lookup.
    /// </summary>
    readonly Dictionary<(ushort, ushort), short> _kerning = [];

    public FontTables(byte[] font)
    {
        _font = font;
        // unitsPerEm sits at byte 18 of head. numberOfHMetrics, at byte 34 of hhea, sizes the
        // array of hmtx records, which are 4 bytes each: a 16-bit advance and then a side bearing.
        UnitsPerEm = U16(Table("head") + 18);
        var metrics = U16(Table("hhea") + 34);
        var widths = Table("hmtx");
        _advances = new ushort[metrics];
        for (var glyph = 0; glyph < metrics; glyph++) _advances[glyph] = U16(widths + glyph * 4);
        
        ReadCmap();
        ReadKernLookups();
    }

    // The design units in one em, which the advances and adjustments are given in.
    public float UnitsPerEm { get; }

    // The letter's advance width in design units, without any pair adjustment.
    public float Advance(char c)
    {
        var glyph = Glyph(c);
        // Glyphs past the last hmtx record reuse its advance. With 300 records, glyph 450 gets the
        // advance of glyph 299.
        return _advances[Math.Min(glyph, _advances.Length - 1)];
    }

    // Negative brings two letters closer. Only the lookups of the `kern` feature are used.
    public float Kern(char left, char right)
    {
        var glyphs = (Glyph(left), Glyph(right));
        if (!_kerning.TryGetValue(glyphs, out var adjustment))
            _kerning[glyphs] = adjustment = FindKern(glyphs.Item1, glyphs.Item2);
        return adjustment;
    }

    ushort Glyph(char c) => _glyphs.GetValueOrDefault(c, (ushort)0);

    ushort U16(int offset) => (ushort)((_font[offset] << 8) | _font[offset + 1]);
    short S16(int offset) => (short)U16(offset);
    int U32(int offset) => (_font[offset] << 24) | (_font[offset + 1] << 16) | (_font[offset + 2] << 8) | _font[offset + 3];

    int Table(string tag)
    {
        // In the table directory, numTables sits at byte 4 and 16-byte records start at byte 12,
        // each holding the tag, a checksum and, at byte 8, the table's offset.
        var count = U16(4);
        for (var index = 0; index < count; index++)
        {
            var record = 12 + index * 16;
            if (System.Text.Encoding.ASCII.GetString(_font, record, 4) == tag) return U32(record + 8);
        }
        throw new InvalidOperationException($"The font has no {tag} table.");
    }

    // Format 4 of the Windows Unicode BMP subtable.
    void ReadCmap()
    {
        var cmap = Table("cmap");
        var subtables = U16(cmap + 2);
        for (var index = 0; index < subtables; index++)
        {
            var record = cmap + 4 + index * 8;
            var sub = cmap + U32(record + 4);
            // Only the subtable with platform 3, encoding 1 and format 4 is read. The first one
            // found ends the search, and without one every character maps to glyph 0.
            if (U16(record) != 3 || U16(record + 2) != 1 || U16(sub) != 4) continue;
            
            // segCountX2 sits at byte 6, the endCode array starts at byte 14, and a 2-byte pad
            // comes before the startCode array, followed by the idDelta and idRangeOffset arrays.
            var segments = U16(sub + 6) / 2;
            var endCodes = sub + 14;
            var startCodes = endCodes + segments * 2 + 2;
            var deltas = startCodes + segments * 2;
            var rangeOffsets = deltas + segments * 2;
            
            for (var segment = 0; segment < segments; segment++)
            {
                var start = U16(startCodes + segment * 2);
                var end = U16(endCodes + segment * 2);
                var delta = S16(deltas + segment * 2);
                var rangeField = rangeOffsets + segment * 2;
                var offset = U16(rangeField);
                // code is a ushort, so the 0xFFFF test stops it from wrapping to 0 and looping
                // forever. That character itself is skipped.
                for (var code = start; code <= end && code != 0xFFFF; code++)
                {
                    // With a zero range offset the glyph is code plus delta, modulo 65536: code
                    // 0x41 with delta −29 gives glyph 36. Otherwise the offset is counted from
                    // this range field's own position into the glyph array, and delta is added
                    // only to a nonzero glyph.
                    var glyph = offset == 0
                        ? (ushort)(code + delta)
                        : U16(rangeField + offset + (code - start) * 2);
                    if (offset != 0 && glyph != 0) glyph = (ushort)(glyph + delta);
                    _glyphs[(char)code] = glyph;
                }
            }
            return;
        }
    }

    // The lookups of every `kern` feature record.
    void ReadKernLookups()
    {
        var gpos = Table("GPOS");
        // The FeatureList offset is at byte 6 and the LookupList offset at byte 8, both relative
        // to the start of GPOS.
        var features = gpos + U16(gpos + 6);
        var lookups = gpos + U16(gpos + 8);
        
        var featureCount = U16(features);
        for (var index = 0; index < featureCount; index++)
        {
            var record = features + 2 + index * 6;
            // FeatureRecords are 6 bytes each: a 4-byte tag and then an offset relative to the
            // FeatureList.
            if (System.Text.Encoding.ASCII.GetString(_font, record, 4) != "kern") continue;
            
            var list = features + U16(record + 4);
            var used = U16(list + 2);
            for (var chosen = 0; chosen < used; chosen++)
            {
                // Each lookup index is looked up in the LookupList's offset array to get an
                // absolute position. A lookup shared by several kern features is kept once.
                var lookup = lookups + U16(lookups + 2 + U16(list + 4 + chosen * 2) * 2);
                if (!_pairLookups.Contains(lookup)) _pairLookups.Add(lookup);
            }
        }
    }

    // The x advance adjustment of the first pair positioning subtable that covers the first letter,
    // reached through the extension subtables they may be wrapped in.
    short FindKern(ushort first, ushort second)
    {
        foreach (var lookup in _pairLookups)
        {
            var kind = U16(lookup);
            var subtables = U16(lookup + 4);
            for (var index = 0; index < subtables; index++)
            {
                var pair = lookup + U16(lookup + 6 + index * 2);
                var type = kind;
                // A type 9 extension subtable holds the real lookup type at byte 2 and a 32-bit
                // offset at byte 4, relative to the extension subtable itself.
                if (type == 9) { type = U16(pair + 2); pair += U32(pair + 4); }
                if (type != 2) continue;
                
                // Every subtable's coverage is checked against the first glyph only. The returned
                // index is the row used by format 1.
                var row = Coverage(pair + U16(pair + 2), first);
                if (row < 0) continue;
                
                var format = U16(pair + 4);
                var firstSize = ValueSize(format);
                var secondSize = ValueSize(U16(pair + 6));
                
                // In format 1, PairSet offsets start at byte 10. Each set is searched linearly for
                // the second glyph, and a set without it moves on to the next subtable.
                if (U16(pair) == 1)
                {
                    var set = pair + U16(pair + 10 + row * 2);
                    var pairs = U16(set);
                    var record = 2 + firstSize + secondSize;
                    for (var entry = 0; entry < pairs; entry++)
                    {
                        var at = set + 2 + entry * record;
                        if (U16(at) == second) return XAdvance(at + 2, format);
                    }
                    continue;
                }
                
                // In format 2, the class definition offsets are at bytes 8 and 10, and the class2
                // count is at byte 14. For class1 2, class2 3 and 5 columns with 4-byte records,
                // the value is 13 × 4 = 52 bytes past byte 16.
                var classes1 = ClassOf(pair + U16(pair + 8), first);
                var classes2 = ClassOf(pair + U16(pair + 10), second);
                var columns = U16(pair + 14);
                var value = pair + 16 + (classes1 * columns + classes2) * (firstSize + secondSize);
                return XAdvance(value, format);
            }
        }
        return 0;
    }

    /// <summary>
    /// Each set bit of a ValueFormat adds one 16-bit field: format 0x0005 gives 4 bytes.
    /// </summary>
    static int ValueSize(ushort format) => System.Numerics.BitOperations.PopCount(format) * 2;
    
    short XAdvance(int record, ushort format)
    {
        if ((format & 0x0004) == 0) return 0;
        // XAdvance is bit 0x0004, and it comes after the XPlacement and YPlacement fields that are
        // present. With format 0x0005, one field precedes it, so it is read 2 bytes into the
        // record.
        var before = System.Numerics.BitOperations.PopCount(format & 0x0003u);
        return S16(record + before * 2);
    }

    int Coverage(int table, ushort glyph)
    {
        var format = U16(table);
        var count = U16(table + 2);
        if (format == 1)
        {
            for (var index = 0; index < count; index++)
                if (U16(table + 4 + index * 2) == glyph) return index;
            return -1;
        }
        for (var index = 0; index < count; index++)
        {
            var range = table + 4 + index * 6;
            // A format 2 range gives the start coverage index of its first glyph: a range 40–50
            // starting at index 7 puts glyph 43 at index 10.
            if (glyph >= U16(range) && glyph <= U16(range + 2)) return U16(range + 4) + glyph - U16(range);
        }
        return -1;
    }

    int ClassOf(int table, ushort glyph)
    {
        if (U16(table) == 1)
        {
            var first = U16(table + 2);
            var count = U16(table + 4);
            // Format 1 lists classes for a contiguous run of glyphs starting at startGlyph. Glyphs
            // outside that run, like glyphs missing from every format 2 range, are class 0.
            return glyph < first || glyph >= first + count ? 0 : U16(table + 6 + (glyph - first) * 2);
        }
        var ranges = U16(table + 2);
        for (var index = 0; index < ranges; index++)
        {
            var range = table + 4 + index * 6;
            if (glyph >= U16(range) && glyph <= U16(range + 2)) return U16(range + 4);
        }
        return 0;
    }
}
