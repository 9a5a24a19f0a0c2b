/*
 * Stand-ins for the two Windows programs AlvoNia.exe starts. msiexec.exe: /i installs a desktop
 * installer MSI made by `standin.exe msi` (a zip of the updater folder the targeted MSI lays
 * out) into LocalAppData/OblaLorUpdater, writing /l*v's log; /x knows no product, since nothing
 * is registered with Windows Installer here. cmd.exe /c: the ping that waits and the rd /s /q that
 * removes a folder, joined by &.
 */
using System.IO.Compression;

namespace OblaLor.StandIns;

internal static class Windows
{
    private const int UnknownProduct = 1605;

    public static int Msiexec(string[] args)
    {
        var log = Value(args, "/l*v");
        if (Value(args, "/x") is not null) return UnknownProduct;
        var msi = Value(args, "/i") ?? throw new ArgumentException("msiexec needs /i or /x");
        using (var archive = ZipFile.OpenRead(msi))
        {
            foreach (var entry in archive.Entries.Where(entry => entry.Name.Length > 0))
            {
                var target = Path.Combine(Program.UpdaterDirectory, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
                if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) Program.Executable(target);
            }
        }
        if (log is not null) File.AppendAllText(log, $"Installed {Path.GetFileName(msi)} into {Program.UpdaterDirectory}\n");
        return 0;
    }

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
