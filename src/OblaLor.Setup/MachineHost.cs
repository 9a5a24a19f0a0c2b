/*
 * The installer core's hands on this computer. Every change it is asked for is checked against
 * MachinePaths and refused when the list doesn't hold it, so the core can name nothing else.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

internal sealed class MachineHost(Action<string> log, Action<int, int> progress) : IInstallerHost
{
    private const string RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string CleanupValue = "OblaLorCleanup";

    /// <summary>The updater's record of the apps it installed and their versions.</summary>
    public static string VersionFile => Path.Combine(Product.UpdaterDirectory, "versions.json");

    public void Log(string message) => log(message);

    public void Progress(int completed, int total) => progress(completed, total);

    public void Write(string path, string text)
    {
        var allowed = MachinePaths.ToWrite(path) ?? throw Refused("write", path);
        Directory.CreateDirectory(Path.GetDirectoryName(allowed)!);
        File.WriteAllText(allowed, text);
    }

    /// <summary>What was there before a write, or nothing when there was no file.</summary>
    public string Read(string path)
    {
        var allowed = MachinePaths.ToWrite(path) ?? throw Refused("read", path);
        return File.Exists(allowed) ? File.ReadAllText(allowed) : "";
    }

    public void Delete(string path) => File.Delete(MachinePaths.ToDelete(path) ?? throw Refused("delete", path));

    public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public int Run(string file, string arguments)
    {
        var (allowed, with) = MachinePaths.ToRun(file, arguments) ?? throw Refused("run", $"{file} {arguments}");
        using var process = Process.Start(new ProcessStartInfo(allowed, with) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(allowed)! })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Start(string file) =>
        Process.Start(new ProcessStartInfo(MachinePaths.ToStart(file) ?? throw Refused("start", file)) { UseShellExecute = false })?.Dispose();

    public void RemoveFolder(string path)
    {
        var (folder, longPaths) = MachinePaths.ToRemove(path) ?? throw Refused("remove", path);
        // Windows takes paths past MAX_PATH only in their \\?\ form.
        if (longPaths && Path.DirectorySeparatorChar == '\\') folder = @"\\?\" + folder;
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    public IReadOnlyList<string> UpdaterProblems(string updaterDirectory) =>
        File.Exists(MachinePaths.UpdaterLog) ? UninstallRun.ProblemsIn(File.ReadAllText(MachinePaths.UpdaterLog)) : [];

    public int RemoveProduct() => Product.Remove(log);

    public void DropUpdaterExtras(string updaterDirectory) => UpdaterExtras.Remove(updaterDirectory, log);

    public IReadOnlyList<string> RelatedProducts(string upgradeCode) => Product.Related(upgradeCode);

    public int UninstallMsi(string productCode) => Product.RunMsiexec($"/x {productCode} /qn /norestart", log);

    public bool HideUninstallEntry(string key)
    {
        var allowed = MachinePaths.ToHide(key) ?? throw Refused("hide", key);
        using var entry = Registry.CurrentUser.OpenSubKey($@"{MachinePaths.UninstallKeys}\{allowed}", writable: true);
        entry?.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
        return entry is not null;
    }

    /// <summary>Arranges <c>AlvoNia.exe cleanup</c> for the next sign-in, or clears it.</summary>
    public void ScheduleCleanup(bool needed)
    {
        using var runOnce = Registry.CurrentUser.CreateSubKey(RunOnce);
        if (!needed)
        {
            runOnce.DeleteValue(CleanupValue, throwOnMissingValue: false);
            return;
        }
        var installed = Path.Combine(Product.UpdaterDirectory, "AlvoNia.exe");
        runOnce.SetValue(CleanupValue, $"\"{(File.Exists(installed) ? installed : Environment.ProcessPath)}\" cleanup");
    }

    public string? AddInCodeBase(string clsid)
    {
        if (LegacyAddIns.CodeBaseKey(clsid) is not { } key) return null;
        using var server = Registry.CurrentUser.OpenSubKey(key);
        return server?.GetValue("CodeBase") as string;
    }

    public void ForgetInstalledApp(string app)
    {
        var allowed = MachinePaths.ToForget(app) ?? throw Refused("forget", app);
        if (!File.Exists(VersionFile)) return;
        var versions = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(VersionFile)) ?? [];
        if (versions.Remove(allowed)) File.WriteAllText(VersionFile, JsonSerializer.Serialize(versions));
    }

    private static InvalidOperationException Refused(string what, string path) => new($"Refusing to {what} {path}");
}
