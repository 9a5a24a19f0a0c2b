/*
 * Stand-ins for a Velopack desktop app's setup and its Update.exe. The setup carries its app after
 * its own bytes, as Velopack's does: what the app is (id, folder, exe, version, architecture) and
 * the app's exe. --silent installs it under LocalAppData/<folder>: packages/<exe>-<arch>-<version>-full.nupkg,
 * current/<exe>, Update.exe and its entry among the installed apps. A setup made to fail (the
 * layout's --failing) stops halfway with exit code 1. Update.exe --uninstall --silent takes the
 * app away again, leaving its folder for the setup to remove.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace OblaLor.StandIns;

internal sealed record AppPayload(string App, string Root, string Exe, string Version, string Arch, bool Failing);

internal static class Velopack
{
    private const string InstalledApps = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    public static readonly byte[] Marker = Encoding.ASCII.GetBytes("\n#OBLALOR-STAND-IN-PAYLOAD#\n");

    public static int Setup(string[] args)
    {
        if (!args.Contains("--silent")) throw new ArgumentException("Only --silent is supported");
        var bytes = File.ReadAllBytes(Program.Self);
        var at = LastIndexOf(bytes, Marker);
        if (at < 0) throw new InvalidDataException("This setup carries no app");
        var header = Array.IndexOf(bytes, (byte)'\n', at + Marker.Length);
        var app = JsonSerializer.Deserialize<AppPayload>(Encoding.UTF8.GetString(bytes, at + Marker.Length, header - at - Marker.Length))!;

        var root = Directory.CreateDirectory(Path.Combine(Program.LocalAppData, app.Root)).FullName;
        var name = Path.GetFileNameWithoutExtension(app.Exe);
        Directory.CreateDirectory(Path.Combine(root, "packages"));
        File.WriteAllText(Path.Combine(root, "packages", $"{name}-{app.Arch}-{app.Version}-full.nupkg"), $"{app.App} {app.Version} {app.Arch}\n");
        if (app.Failing)
        {
            Console.Error.WriteLine($"{app.App} couldn't be installed");
            return 1;
        }
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "current")).FullName, app.Exe);
        File.Delete(exe);   // a running copy keeps its own until it quits
        File.WriteAllBytes(exe, bytes.Skip(header + 1).ToArray());
        Program.Executable(exe);
        File.WriteAllBytes(Path.Combine(root, "Update.exe"), bytes.Take(at).ToArray());
        using var entry = Registry.CurrentUser.CreateSubKey($@"{InstalledApps}\{app.Root}");
        entry.SetValue("DisplayName", name);
        entry.SetValue("DisplayVersion", app.Version);
        entry.SetValue("UninstallString", $"\"{Path.Combine(root, "Update.exe")}\" --uninstall");
        return 0;
    }

    public static int Uninstall(string[] args)
    {
        if (!args.Contains("--uninstall")) throw new ArgumentException("Only --uninstall is supported");
        var root = Path.GetDirectoryName(Program.Self)!;
        foreach (var folder in new[] { "current", "packages" })
            if (Directory.Exists(Path.Combine(root, folder))) Directory.Delete(Path.Combine(root, folder), true);
        Registry.CurrentUser.DeleteSubKeyTree($@"{InstalledApps}\{Path.GetFileName(root)}", throwOnMissingSubKey: false);
        return 0;
    }

    public static int LastIndexOf(byte[] bytes, byte[] part)
    {
        for (var at = bytes.Length - part.Length; at >= 0; at--)
        {
            var same = 0;
            while (same < part.Length && bytes[at + same] == part[same]) same++;
            if (same == part.Length) return at;
        }
        return -1;
    }
}
