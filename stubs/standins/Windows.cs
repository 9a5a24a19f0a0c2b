/*
 * Stand-ins for the two Windows programs AlvoNia.exe starts. msiexec.exe: /i installs a desktop
 * installer MSI made by `standin.exe msi` (a zip of the updater folder the targeted MSI lays
 * out, named oblalor-desktop-installer-<version>.msi) into LocalAppData/OblaLorUpdater, writing
 * /l*v's log, and registers its product as Windows Installer does: a line in
 * LocalAppData/WindowsInstaller/products.txt (upgrade code, product code, version), which the
 * msi.dll stand-in (stubs/windows/windows.c) answers from, and the files it put there in
 * <product code>.files beside it. /x takes those files and that line away again; a product
 * registered with no files of its own is only unregistered. cmd.exe /c: the ping that waits and
 * the rd /s /q that removes a folder, joined by &.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaLor.StandIns;

internal static class Windows
{
    private const int UnknownProduct = 1605;
    private const int PackageInvalid = 1620;
    // OblaLor for Windows' upgrade code, UninstallRun.UpgradeCode.
    private const string UpgradeCode = "{7B2E9A14-6C31-4E58-A1D0-3F8C5B7E2104}";

    private static string Installer => Path.Combine(Program.LocalAppData, "WindowsInstaller");
    private static string Products => Path.Combine(Installer, "products.txt");

    public static int Msiexec(string[] args)
    {
        var log = Value(args, "/l*v");
        if (Value(args, "/x") is { } product) return Unregister(product);
        var msi = Value(args, "/i") ?? throw new ArgumentException("msiexec needs /i or /x");
        var version = Regex.Match(Path.GetFileName(msi), @"^oblalor-desktop-installer-(\d.*)\.msi$", RegexOptions.IgnoreCase);
        if (!version.Success)
        {
            Console.Error.WriteLine($"{Path.GetFileName(msi)} names no version: oblalor-desktop-installer-<version>.msi");
            return PackageInvalid;
        }
        var files = new List<string>();
        using (var archive = ZipFile.OpenRead(msi))
        {
            foreach (var entry in archive.Entries.Where(entry => entry.Name.Length > 0))
            {
                var target = Path.Combine(Program.UpdaterDirectory, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
                if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) Program.Executable(target);
                files.Add(target);
            }
        }
        Register(version.Groups[1].Value, files);
        if (log is not null) File.AppendAllText(log, $"Installed {Path.GetFileName(msi)} into {Program.UpdaterDirectory}\n");
        return 0;
    }

    /// <summary>Registers OblaLor for Windows at a version, with a product code of that version's own.</summary>
    public static void Register(string version, IEnumerable<string> files)
    {
        var product = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(version))).ToString("B").ToUpperInvariant();
        Directory.CreateDirectory(Installer);
        File.WriteAllLines(Path.Combine(Installer, product + ".files"), files.Select(Path.GetFullPath));
        File.WriteAllLines(Products, [.. Registered().Where(line => !Names(line, product)), $"{UpgradeCode} {product} {version}"]);
    }

    private static int Unregister(string product)
    {
        if (!Registered().Any(line => Names(line, product))) return UnknownProduct;
        var list = Path.Combine(Installer, product + ".files");
        if (File.Exists(list))
        {
            var files = File.ReadAllLines(list);
            foreach (var file in files) File.Delete(file);
            // The folders it made go too, once nothing else is in them.
            foreach (var folder in files.Select(Path.GetDirectoryName).Distinct().OrderByDescending(folder => folder!.Length))
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            File.Delete(list);
        }
        File.WriteAllLines(Products, Registered().Where(line => !Names(line, product)));
        return 0;
    }

    private static string[] Registered() => File.Exists(Products) ? File.ReadAllLines(Products) : [];

    private static bool Names(string line, string product) =>
        line.Split([' '], StringSplitOptions.RemoveEmptyEntries) is [_, var code, ..] && code.Equals(product, StringComparison.OrdinalIgnoreCase);

    private static string? Value(string[] args, string option)
    {
        var at = Array.FindIndex(args, arg => arg.Equals(option, StringComparison.OrdinalIgnoreCase));
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    public static int Cmd(string[] args)
    {
        var command = args.SkipWhile(arg => !arg.Equals("/c", StringComparison.OrdinalIgnoreCase)).Skip(1).ToList();
        while (command.Count > 0)
        {
            var words = command.TakeWhile(word => word != "&").ToList();
            command = command.Skip(words.Count + 1).ToList();
            var part = words.Where(word => !word.StartsWith(">")).ToList();
            switch (part)
            {
                case ["ping", "-n", var count, _]:
                    Thread.Sleep(TimeSpan.FromSeconds(int.Parse(count) - 1));
                    break;
                case ["rd", "/s", "/q", var folder]:
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    break;
                default:
                    throw new ArgumentException($"cmd.exe stand-in doesn't know {string.Join(" ", part)}");
            }
        }
        return 0;
    }
}
