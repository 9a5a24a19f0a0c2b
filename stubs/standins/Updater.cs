/*
 * Stand-in for OblalorUpdater.exe, the OblaLor updater. --force installs the Word and Outlook
 * add-ins that updater-settings.json keeps and its record of installed apps (versions.json)
 * lacks, from cache/<app>.cab into OblaLorAddins/<app>/<version>/, and registers their classes'
 * code base; an add-in the settings turn off is taken away. --uninstall takes every add-in away.
 * It logs to logs/updater.log as the real one does. A file named in-use in an add-in's folder
 * stands for a file Word or Outlook holds open, which Windows won't let it delete.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace OblaLor.StandIns;

internal static class Updater
{
    private static readonly (string App, string Dll, string Clsid)[] AddIns =
    [
        ("oblalor-word", "OblaLorWord.dll", "{C5B4E1A4-8B24-4B02-A3AE-70647F87AB60}"),
        ("oblalor-outlook", "OblaLorOutlook.dll", "{1EC72D32-E8D5-491A-B215-2A48BA75C054}"),
    ];

    private static string Record => Path.Combine(Program.UpdaterDirectory, "versions.json");
    private static string AddInsFolder => Path.Combine(Program.LocalAppData, "OblaLorAddins");

    public static int Run(string[] args)
    {
        Log("INFO", $"OblalorUpdater 1.0.0 from {Program.UpdaterDirectory} {string.Join(" ", args)}");
        var record = File.Exists(Record) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Record))! : [];
        var off = Off();
        var failed = false;
        foreach (var (app, dll, clsid) in AddIns)
        {
            if (args.Contains("--uninstall") || off.Contains(app))
                failed |= !Remove(app, clsid, record);
            else if (args.Contains("--force") && !record.ContainsKey(app))
                failed |= !Install(app, dll, clsid, record);
        }
        File.WriteAllText(Record, JsonSerializer.Serialize(record));
        Log("INFO", failed ? "Finished with problems" : "Finished");
        return failed ? 1 : 0;
    }

    private static HashSet<string> Off()
    {
        var settings = Path.Combine(Program.UpdaterDirectory, "updater-settings.json");
        if (!File.Exists(settings)) return [];
        using var document = JsonDocument.Parse(File.ReadAllText(settings));
        return document.RootElement.TryGetProperty("off", out var off) ? [.. off.EnumerateArray().Select(item => item.GetString()!)] : [];
    }

    private static bool Install(string app, string dll, string clsid, Dictionary<string, string> record)
    {
        var cab = Path.Combine(Program.UpdaterDirectory, "cache", app + ".cab");
        if (!File.Exists(cab))
        {
            Log("ERROR", $"{app} can't be installed: {Path.GetFileName(cab)} is missing");
            return false;
        }
        var version = Layout.Version(File.ReadAllText(cab));
        var folder = Directory.CreateDirectory(Path.Combine(AddInsFolder, app, version)).FullName;
        File.Copy(cab, Path.Combine(folder, dll), true);
        using (var server = Registry.CurrentUser.CreateSubKey($@"Software\Classes\CLSID\{clsid}\InprocServer32"))
            server.SetValue("CodeBase", new Uri(Path.Combine(folder, dll)).AbsoluteUri);
        record[app] = version;
        Log("INFO", $"Installed {app} {version}");
        return true;
    }

    private static bool Remove(string app, string clsid, Dictionary<string, string> record)
    {
        var folder = Path.Combine(AddInsFolder, app);
        if (Directory.Exists(folder) && Directory.GetFiles(folder, "in-use", SearchOption.AllDirectories).FirstOrDefault() is { } held)
        {
            Log("ERROR", $"{app} can't be removed: {Path.GetFileName(Path.GetDirectoryName(held))} is in use");
            return false;
        }
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\CLSID\{clsid}", throwOnMissingSubKey: false);
        if (record.Remove(app)) Log("INFO", $"Removed {app}");
        return true;
    }

    private static void Log(string level, string text)
    {
        var log = Path.Combine(Program.UpdaterDirectory, "logs", "updater.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.AppendAllText(log, $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {level} {text}\n");
    }
}
