/*
 * Stand-ins for the programs AlvoNia.exe starts, which other OblaLor builds and Windows make and
 * which can't be had here. One exe plays each, by the name it is started under:
 * OblalorUpdater.exe (Updater.cs), an app's Velopack setup *-Setup.exe (Velopack.cs), an app's
 * Update.exe (Velopack.cs), msiexec.exe and cmd.exe (Windows.cs). Started as standin.exe it lays
 * out the updater folder as the targeted MSI does, or makes that MSI (Layout.cs).
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace OblaLor.StandIns;

internal static class Program
{
    public static string Self => Assembly.GetEntryAssembly()!.Location;
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string UpdaterDirectory => Path.Combine(LocalAppData, "OblaLorUpdater");

    private static int Main(string[] args)
    {
        var name = Path.GetFileName(Self);
        try
        {
            return name switch
            {
                "OblalorUpdater.exe" => Updater.Run(args),
                "Update.exe" => Velopack.Uninstall(args),
                "msiexec.exe" => Windows.Msiexec(args),
                "cmd.exe" => Windows.Cmd(args),
                _ when name.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase) => Velopack.Setup(args),
                _ => Layout.Run(args),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            Console.Error.WriteLine($"{name}: {ex.Message}");
            return 1;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, uint mode);

    /// <summary>Lets the file run, as Windows runs any exe.</summary>
    public static void Executable(string path) => chmod(path, Convert.ToUInt32("755", 8));
}
