/*
 * Lays out the updater folder as OblaLor's targeted MSI does, for the versions and architecture
 * it is given: the updater, the add-ins' cabs, the apps' setups, sidecar-config.cab, AlvoNia.exe
 * and targeted-msi-manifest.json with each file's real hash and size. Or makes that MSI: the same
 * folder, zipped, as the msiexec.exe stand-in installs it. Or publishes those files and that MSI
 * (as oblalor-desktop-installer) on a channel of the Software Centre stand-in's folder. A layout
 * also registers the product with Windows Installer, as the targeted MSI's install leaves it, at
 * the version given for oblalor-desktop-installer; the MSI's install registers it (Windows.cs).
 *
 *   standin.exe layout <folder> <x64|arm64> [<app>=<version>...] [--failing <app>] [--setup <AlvoNia.exe>]
 *   standin.exe msi <file.msi> <x64|arm64> [<app>=<version>...] [--setup <AlvoNia.exe>]
 *   standin.exe centre <folder> <x64|arm64> [<app>=<version>...] [--channel <channel>] [--setup <AlvoNia.exe>]
 *
 * Apps not given a version get 1.0.0.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaLor.StandIns;

internal static class Layout
{
    private static readonly string[] AddIns = ["oblalor-word", "oblalor-outlook"];
    private static readonly (string App, string Root, string Exe)[] Apps =
    [
        ("oblalor-desktop", "OblaLor", "OblaLor.exe"),
        ("oblalor-desktop-doc-sync", "OblaLorDocumentSync", "OblaLorDocumentSync.exe"),
        ("oblalor-doc-launcher", "OblaLorDocLauncher", "OblaLorDocLauncher.exe"),
    ];

    public static int Run(string[] args)
    {
        if (args is not [var command and ("layout" or "msi" or "centre"), var target, var arch and ("x64" or "arm64"), ..])
        {
            Console.Error.WriteLine("standin.exe layout <folder> <x64|arm64> [<app>=<version>...] [--failing <app>] [--setup <AlvoNia.exe>]");
            Console.Error.WriteLine("standin.exe msi <file.msi> <x64|arm64> [<app>=<version>...] [--setup <AlvoNia.exe>]");
            Console.Error.WriteLine("standin.exe centre <folder> <x64|arm64> [<app>=<version>...] [--channel <channel>] [--setup <AlvoNia.exe>]");
            return 2;
        }
        var versions = args.Where(arg => arg.Contains('=')).ToDictionary(arg => arg.Split('=')[0], arg => arg.Split('=')[1]);
        var failing = Option(args, "--failing");
        var setup = Option(args, "--setup") ?? Path.Combine(Path.GetDirectoryName(Program.Self)!, "../../../src/OblaLor.Setup/bin/Debug/net48/AlvoNia.exe");
        if (command == "layout")
        {
            Windows.Register(VersionOf(versions, "oblalor-desktop-installer"), Folder(target, arch, versions, failing, setup));
            return 0;
        }
        var folder = Path.Combine(Path.GetTempPath(), "oblalor-msi-" + Guid.NewGuid().ToString("N"));
        Folder(folder, arch, versions, failing, setup);
        if (command == "centre")
        {
            string Release(string app) => Directory.CreateDirectory(Path.Combine(target, app, arch, Option(args, "--channel") ?? "stable",
                VersionOf(versions, app))).FullName;
            File.Copy(Path.Combine(folder, "OblalorUpdater.exe"), Path.Combine(Release("oblalor-updater"), "OblalorUpdater.exe"), true);
            foreach (var app in AddIns) File.Copy(Path.Combine(folder, "cache", app + ".cab"), Path.Combine(Release(app), app + ".cab"), true);
            foreach (var setupFile in Directory.GetFiles(Path.Combine(folder, "setups")))
                File.Copy(setupFile, Path.Combine(Release(Path.GetFileName(setupFile).Replace($"-win-{arch}-Setup.exe", "")), Path.GetFileName(setupFile)), true);
            var installer = Release("oblalor-desktop-installer");
            target = Path.Combine(installer, $"oblalor-desktop-installer-{Path.GetFileName(installer)}.msi");
        }
        File.Delete(target);
        ZipFile.CreateFromDirectory(folder, target);
        Directory.Delete(folder, true);
        return 0;
    }

    private static string? Option(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    private static string VersionOf(Dictionary<string, string> versions, string app) => versions.TryGetValue(app, out var version) ? version : "1.0.0";

    public static string Version(string cab) =>
        cab.Split('\n').FirstOrDefault(line => line.StartsWith("version="))?.Substring(8).Trim() ?? throw new InvalidDataException("The cab names no version");

    /// <returns>the files it laid out</returns>
    private static List<string> Folder(string folder, string arch, Dictionary<string, string> versions, string? failing, string setup)
    {
        var entries = new List<Dictionary<string, object>>();
        var files = new List<string>();
        void Add(string app, string role, string path, string? appArch)
        {
            files.Add(path);
            var bytes = File.ReadAllBytes(path);
            var entry = new Dictionary<string, object> { ["app"] = app, ["version"] = VersionOf(versions, app) };
            // An entry without an arch counts for any.
            if (appArch is not null) entry["arch"] = appArch;
            entry["role"] = role;
            entry["sha256"] = Convert.ToBase64String(SHA256.Create().ComputeHash(bytes));
            entry["installBytes"] = bytes.LongLength;
            entries.Add(entry);
        }

        Directory.CreateDirectory(Path.Combine(folder, "cache"));
        Directory.CreateDirectory(Path.Combine(folder, "setups"));
        var updater = Path.Combine(folder, "OblalorUpdater.exe");
        File.Copy(Program.Self, updater, true);
        Add("oblalor-updater", "exe", updater, null);
        foreach (var app in AddIns)
        {
            var cab = Path.Combine(folder, "cache", app + ".cab");
            File.WriteAllText(cab, $"OblaLor add-in stand-in\napp={app}\nversion={VersionOf(versions, app)}\n");
            Add(app, "cab", cab, null);
        }
        var self = File.ReadAllBytes(Program.Self);
        var exe = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Program.Self)!, "app"));
        foreach (var (app, root, name) in Apps)
        {
            var path = Path.Combine(folder, "setups", $"{app}-win-{arch}-Setup.exe");
            var payload = JsonSerializer.Serialize(new AppPayload(app, root, name, VersionOf(versions, app), arch, app == failing));
            File.WriteAllBytes(path, [.. self, .. Velopack.Marker, .. Encoding.UTF8.GetBytes(payload + "\n"), .. exe]);
            Program.Executable(path);
            Add(app, "exe", path, arch);
        }
        File.WriteAllText(Path.Combine(folder, "sidecar-config.cab"), "OblaLor updater config stand-in\n");
        File.Copy(setup, Path.Combine(folder, "AlvoNia.exe"), true);
        File.WriteAllText(Path.Combine(folder, "targeted-msi-manifest.json"),
            JsonSerializer.Serialize(new { arch, slim = false, apps = entries }, new JsonSerializerOptions { WriteIndented = true }));
        return [.. files, .. new[] { "sidecar-config.cab", "AlvoNia.exe", "targeted-msi-manifest.json" }.Select(name => Path.Combine(folder, name))];
    }
}
