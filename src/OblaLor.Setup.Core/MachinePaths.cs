/*
 * Holds fixed lists of the paths and commands the machine service may act on, each built from
 * Machine's folders and the catalog's apps. Every To… method compares a request with one list and
 * returns the matching allowed entry rather than the caller's text, or null when nothing matches.
 * Paths are compared after Path.GetFullPath and without regard to case, so relative or differently
 * cased spellings of an allowed path still match. The lists are rebuilt on every access, so they
 * follow the current LocalAppData folder.
 */
namespace OblaLor.Setup.Core;

/// What the machine service is willing to do to this computer, and nothing further.
/// Everything comes from the catalog, paths on the machine and the people on it are
/// not taken from the caller. Each says what was asked for back if it matches anything
/// allowed, so nothing takes a text and goes somewhere else from it.
public static class MachinePaths
{
    /// Where this computer lists its installed programs.
    public const string UninstallKeys =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Only catalog apps flagged Velopack; the setups, uninstallers, settings and start paths below
    /// exist only for these.
    /// </summary>
    static IEnumerable<AppChoice> VelopackApps => Catalog.Apps.Where(app => app.Velopack);

    // What may be written: the Updater's settings, its rollback journal and
    // each Velopack app's own settings.
    static IEnumerable<string> Writable
    {
        get
        {
            return new List<string>
            {
                Path.Combine(Machine.UpdaterDirectory, "updater-settings.json"),
                Rollback.JournalPath(Machine.UpdaterDirectory),
            }.Concat(VelopackApps.Select(app => Path.Combine(Machine.LocalAppData, app.VelopackRoot, "sc-settings.json")));
        }
    }

    // What is run, each only with the arguments given here.
    static IEnumerable<(string File, string Arguments)> Runnable
    {
        get
        {
            var runnable = new List<(string, string)>
            {
                (UpdaterExe, "--force"),
                (UpdaterExe, "--uninstall"),
            };
            // Each Velopack app gets a setup path for both x64 and arm64, whatever this computer
            // runs, and each may be run only with --silent.
            runnable.AddRange(VelopackApps.SelectMany(app => new[] { "x64", "arm64" }.Select(arch =>
                (Path.Combine(Machine.UpdaterDirectory, "setups", Catalog.SetupFile(app.App, arch)), "--silent"))));
            // Velopack's uninstaller, left in this app's folder.
            runnable.AddRange(VelopackApps.Select(app =>
                (Path.Combine(Machine.LocalAppData, app.VelopackRoot, "Update.exe"), "--uninstall --silent")));
            return runnable;
        }
    }

    // What is started: each Velopack app's current executable.
    static IEnumerable<string> Startable =>
        VelopackApps.Select(app => Path.Combine(Machine.LocalAppData, app.VelopackRoot, "current", app.Exe));

    // What is removed, and whether long paths are allowed while removing it.
    static IEnumerable<(string Folder, bool LongPaths)> Removable
    {
        get
        {
            // LongPaths is true for the logs folder and for each Velopack root added below, and
            // false for the Updater and add-in folders as a whole.
            var removable = new List<(string, bool)>
            {
                (Path.Combine(Machine.UpdaterDirectory, "logs"), true),
                (Machine.UpdaterDirectory, false),
                (Path.Combine(Machine.LocalAppData, "OblaLorAddins"), false),
            };
            removable.AddRange(VelopackApps.Select(app => (Path.Combine(Machine.LocalAppData, app.VelopackRoot), true)));
            return removable;
        }
    }

    static string UpdaterExe => Path.Combine(Machine.UpdaterDirectory, "OblalorUpdater.exe");

    static IEnumerable<string> Placeable
    {
        get
        {
            var placeable = new List<string> { UpdaterExe };
            // A cabinet for each app that isn't a Velopack app; those arrive as setups.
            placeable.AddRange(Catalog.Apps.Where(app => !app.Velopack).Select(app =>
                Path.Combine(Machine.UpdaterDirectory, "cache", app.App + ".cab")));
            // The same setup paths as in Runnable, so a setup placed here is one that may later be
            // run.
            placeable.AddRange(VelopackApps.SelectMany(app =>
                new[] { "x64", "arm64" }.Select(arch => Path.Combine(Machine.UpdaterDirectory, "setups", Catalog.SetupFile(app.App, arch)))));
            return placeable;
        }
    }

    static IEnumerable<string> Clearable => new[]
    {
        Path.Combine(Machine.UpdaterDirectory, "setups"),
        Path.Combine(Machine.UpdaterDirectory, "cache"),
    };

    /// The Updater's own log.
    public static string UpdaterLog =>
        Path.Combine(Machine.UpdaterDirectory, "logs", "updater.log");

    /// The app's id, if it is one whose records may be cleared.
    public static string? ToForget(string app) => app is "oblalor-word" or "oblalor-outlook" ? app : null;

    /// The Velopack folder name matching `key`, ignoring case.
    public static string? ToHide(string key) =>
        VelopackApps.Select(app => app.VelopackRoot).FirstOrDefault(allowed => string.Equals(allowed, key, StringComparison.OrdinalIgnoreCase));

    public static string? ToWrite(string path) =>
        Writable.FirstOrDefault(allowed => Same(allowed, path));

    /// <summary>
    /// Deleting allows every writable file plus the Updater and setup executables, which cannot be
    /// written.
    /// </summary>
    public static string? ToDelete(string path) =>
        Writable.Append(UpdaterExe).Append(Path.Combine(Machine.UpdaterDirectory, "OblaLorSetup.exe"))
            .FirstOrDefault(allowed => Same(allowed, path));

    public static string? ToPlace(string path) =>
        Placeable.FirstOrDefault(allowed => Same(allowed, path));

    public static string? ToClear(string folder) =>
        Clearable.FirstOrDefault(allowed => Same(allowed, folder));

    public static (string File, string Arguments)? ToRun(string file, string arguments)
    {
        foreach (var allowed in Runnable)
            if (Same(allowed.File, file) && allowed.Arguments == arguments) return allowed;
        return null;
    }

    /// <summary>
    /// Only a Velopack app's executable inside its current folder can be started.
    /// </summary>
    public static string? ToStart(string file) =>
        Startable.FirstOrDefault(allowed => Same(allowed, file));

    public static (string Folder, bool LongPaths)? ToRemove(string folder)
    {
        // Returns the listed pair, so the LongPaths flag comes from the list and not from the
        // caller.
        foreach (var allowed in Removable)
            if (Same(allowed.Folder, folder)) return allowed;
        return null;
    }

    /// <summary>
    /// Both sides go through Path.GetFullPath, so a relative request is resolved against the
    /// process's current directory before the case-insensitive compare.
    /// </summary>
    public static bool Same(string allowed, string requested) =>
        string.Equals(Path.GetFullPath(allowed), Path.GetFullPath(requested), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A separator is added to the trimmed folder before the prefix test, so C:\x\logs2 is not
    /// inside C:\x\logs, and the folder itself is not inside itself.
    /// </summary>
    public static bool Inside(string folder, string path) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
