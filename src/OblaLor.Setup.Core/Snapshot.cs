/*
 * Machine.Load gathers everything later planning needs from the disk in one pass and returns it as
 * one Snapshot. It reads the Updater's settings file, finds the newest installed version of each
 * catalog app, picks up per-app channel overrides and reads the package manifest. The parsing
 * helpers take JSON text or lists of paths and never touch the disk, so Load does every read, and
 * a missing file reaches them as null or an empty list. A version only counts if it is three
 * dot-separated numbers, and the highest is picked with InstallPlan.CompareVersions.
 */
using System.Text;

namespace OblaLor.Setup.Core;

// What's on this computer right now, and what the wish says should be true.
// Everything needed to work out the next step is here, so the step itself can
// take place without asking the disk anything.
public sealed record Snapshot(
    string UpdaterChannel,
    IReadOnlyDictionary<string, string> AppChannels,
    IReadOnlyCollection<string> Off,
    IReadOnlyDictionary<string, string> Installed,
    IReadOnlyDictionary<string, string> Bundle,
    BundleManifest? Manifest = null);

/// Reads what is on this computer.
public static class Machine
{
    /// The file the package puts in the same folder as the `.msi`, recording what is installed.
    public const string SidecarConfigCab = "sidecar-config.cab";

    public static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string UpdaterDirectory =>
        Path.Combine(LocalAppData, "OblaLorUpdater");

    public static Snapshot Load(string arch)
    {
        var settingsPath = Path.Combine(UpdaterDirectory, "updater-settings.json");
        // A missing settings file is passed on as null, which ReadUpdater turns into the stable
        // channel with no app channels and nothing switched off.
        var (updater, apps, off) = ReadUpdater(File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null);

        // Copied into a new dictionary so the Velopack channels read below can add to or replace
        // the Updater's per-app channels without changing what ReadUpdater returned.
        var appChannels = new Dictionary<string, string>(apps, StringComparer.Ordinal);
        var installed = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var choice in Catalog.Apps)
        {
            if (choice.Velopack)
            {
                // Read from its own long-lived files under LocalAppData, whether
                // the app is running or not.
                var root = Path.Combine(LocalAppData, choice.VelopackRoot);

                // Only names ending in -full.nupkg are looked at, and a missing packages folder
                // counts as nothing installed.
                var packagesFolder = Path.Combine(root, "packages");
                var newest = Newest(PackageVersions(
                    Directory.Exists(packagesFolder) ? Directory.GetFiles(packagesFolder, "*-full.nupkg") : []));
                // An app with no recognisable version gets no entry at all, rather than an empty
                // or null one.
                if (newest is not null) installed[choice.App] = newest;

                var settings = Path.Combine(root, "sc-settings.json");
                var appChannel = ReadChannel(File.Exists(settings) ? File.ReadAllText(settings) : null);
                // A channel in the app's own settings replaces the Updater's one for that app; a
                // missing or unknown channel leaves the earlier one in place.
                if (appChannel is not null) appChannels[choice.App] = appChannel;
            }
            else
            {
                // Other add-ins are recognised by one subfolder per version under OblaLorAddins
                // and the app's id.
                var versionsFolder = Path.Combine(LocalAppData, "OblaLorAddins", choice.App);
                var newest = Newest(FolderVersions(
                    Directory.Exists(versionsFolder) ? Directory.GetDirectories(versionsFolder) : []));
                if (newest is not null) installed[choice.App] = newest;
            }
        }

        var manifestPath = Path.Combine(UpdaterDirectory, "targeted-msi-manifest.json");
        // Read once and given to both ReadBundle and BundleManifest.Read, so both work from the
        // same text.
        var manifestJson = File.Exists(manifestPath) ? File.ReadAllText(manifestPath) : null;

        return new Snapshot(updater, appChannels, off, installed, ReadBundle(manifestJson, arch), BundleManifest.Read(manifestJson));
    }

    /// <summary>
    /// Exactly three dot-separated digit runs, anchored at both ends: 22.8.4 matches, while 22.8
    /// and 22.8.4-beta do not.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex VersionName =
        new(@"^\d+\.\d+\.\d+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Only folder names that say which version they are; anything else left
    // beside the version folders is not counted as installed.
    internal static IEnumerable<string> FolderVersions(IEnumerable<string> folders) =>
        folders.Select(Path.GetFileName).OfType<string>().Where(name => VersionName.IsMatch(name));

    // WordAddin-x64-22.8.4-full.nupkg → its version, the second to last.
    internal static IEnumerable<string> PackageVersions(IEnumerable<string> packages)
    {
        foreach (var package in packages)
        {
            var parts = Path.GetFileName(package).Split('-');
            // Splitting WordAddin-x64-22.8.4-full.nupkg on '-' gives WordAddin, x64, 22.8.4,
            // full.nupkg, so parts[^2] is 22.8.4; a name with fewer than three parts, or whose
            // second-to-last part isn't a plain version, yields nothing.
            if (parts.Length >= 3 && VersionName.IsMatch(parts[^2])) yield return parts[^2];
        }
    }

    static string? Newest(IEnumerable<string> versions)
    {
        // Keeps the highest version by InstallPlan.CompareVersions; on a tie the first one seen
        // stays, and an empty sequence gives null.
        string? newest = null;
        foreach (var version in versions)
            if (newest is null || InstallPlan.CompareVersions(version, newest) > 0)
                newest = version;
        return newest;
    }

    internal static (string, Dictionary<string, string>, HashSet<string>) ReadUpdater(string? json)
    {
        var apps = new Dictionary<string, string>(StringComparer.Ordinal);
        var off = new HashSet<string>(StringComparer.Ordinal);
        if (json is null) return ("stable", apps, off);

        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;

        // A channel that is missing from the file or not known to Channels falls back to stable.
        var updater = root.TryGetProperty("channel", out var channelElement) && Channels.Known(channelElement.GetString() ?? "")
            ? channelElement.GetString()!
            : "stable";

        if (root.TryGetProperty("apps", out var appsElement))
            foreach (var item in appsElement.EnumerateArray())
            {
                var app = item.TryGetProperty("app", out var a) ? a.GetString() : null;
                var channel = item.TryGetProperty("channel", out var c) ? c.GetString() : null;
                // Entries lacking an app or a channel, or naming an unknown channel, are dropped;
                // a later entry for the same app replaces an earlier one.
                if (app is not null && channel is not null && Channels.Known(channel))
                    apps[app] = channel;
            }

        if (root.TryGetProperty("off", out var offElement))
            foreach (var item in offElement.EnumerateArray())
            {
                var id = item.GetString();
                if (id is not null) off.Add(id);
            }

        return (updater, apps, off);
    }

    internal static string? ReadChannel(string? json)
    {
        if (json is null) return null;
        using var document = System.Text.Json.JsonDocument.Parse(json);
        // Returns null both when there is no channel and when it isn't a known one, so Load keeps
        // the Updater's choice in either case.
        if (!document.RootElement.TryGetProperty("channel", out var value)) return null;
        var channel = value.GetString();
        return channel is not null && Channels.Known(channel) ? channel : null;
    }

    // Which version this computer's package manifest names, per app. `arch`
    // decides which entry counts for apps the manifest lists per architecture;
    // an entry without one counts for any. The first entry that fits wins.
    internal static Dictionary<string, string> ReadBundle(string? json, string arch)
    {
        var bundle = new Dictionary<string, string>(StringComparer.Ordinal);
        if (json is null) return bundle;

        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("apps", out var elements)) return bundle;

        foreach (var item in elements.EnumerateArray())
        {
            var app = item.TryGetProperty("app", out var a) ? a.GetString() : null;
            var version = item.TryGetProperty("version", out var v) ? v.GetString() : null;
            // An entry without an arch property counts as any.
            var entryArch = item.TryGetProperty("arch", out var e) ? e.GetString() : "any";
            // Once an app has a version, later entries for it are skipped, but an entry for
            // another architecture doesn't claim the app: with an x64 entry followed by an arm64
            // one and arch arm64, the first is passed over and the second is used.
            if (app is null || version is null || bundle.ContainsKey(app)) continue;
            if (entryArch == "any" || entryArch == arch) bundle[app] = version;
        }
        return bundle;
    }
}
