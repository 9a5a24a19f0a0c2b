/*
 * The setup's own Windows Installer product, OblaLor for Windows: finding its installs through
 * msi.dll, and installing and removing them through msiexec, retried while another install runs.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

internal static class Product
{
    private const int NoMoreItems = 259;

    public static string UpdaterDirectory => Machine.UpdaterDirectory;

    /// <summary>The apps installed on this computer and their versions.</summary>
    public static IReadOnlyDictionary<string, string> Installed() => Machine.Load(Catalog.MachineArch()).Installed;

    /// <summary>The installed setup product's version, or null when there is none.</summary>
    public static string? SuiteVersion()
    {
        try
        {
            foreach (var product in Related(UninstallRun.UpgradeCode))
            {
                var version = new StringBuilder(64);
                var length = version.Capacity;
                if (MsiGetProductInfo(product, "VersionString", version, ref length) == 0) return version.ToString();
            }
        }
        catch (COMException)
        {
        }
        return null;
    }

    /// <summary>The product codes installed under an upgrade code.</summary>
    /// <exception cref="COMException">When the Installer service can't be asked</exception>
    public static IReadOnlyList<string> Related(string upgradeCode)
    {
        var products = new List<string>();
        for (var index = 0; ; index++)
        {
            var product = new StringBuilder(39);
            int result;
            try
            {
                result = MsiEnumRelatedProducts(upgradeCode, 0, index, product);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                throw new COMException("Windows Installer can't be asked: " + ex.Message);
            }
            if (result == NoMoreItems) return products;
            if (result != 0) throw new COMException($"Windows Installer couldn't list the installs of {upgradeCode}", result);
            products.Add(product.ToString());
        }
    }

    public static int InstallSlim(string msi, string logFile, Action<string> log) =>
        RunMsiexec($"/i \"{msi}\" /qn /norestart /l*v \"{logFile}\"", log);

    /// <summary>Removes every install of the setup product; the first failure's code, or 0.</summary>
    public static int Remove(Action<string> log)
    {
        foreach (var product in Related(UninstallRun.UpgradeCode))
        {
            log($"Removing OblaLor for Windows {product}");
            var code = RunMsiexec($"/x {product} /qn /norestart", log);
            if (code is not (0 or 1605 or 1641 or 3010)) return code;
        }
        return 0;
    }

    /// <summary>Removes every OblaLor install, then starts the MSI for the person to go through.</summary>
    public static int ReplaceWith(string msi, Action<string> log)
    {
        StopUpdaters(log);
        var removed = Remove(log);
        if (removed != 0) return removed;
        Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{msi}\"") { UseShellExecute = false })?.Dispose();
        return 0;
    }

    public static void StopUpdaters(Action<string> log)
    {
        foreach (var process in Process.GetProcessesByName("OblalorUpdater"))
        {
            using (process)
            {
                try
                {
                    log($"Stopping the OblaLor updater ({process.Id})");
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It ended on its own, or isn't this user's to stop.
                }
            }
        }
    }

    /// <summary>Runs msiexec, again while another install is going, and stops it past its time.</summary>
    public static int RunMsiexec(string arguments, Action<string> log)
    {
        var code = Msiexec.Retry(() =>
        {
            using var msiexec = Process.Start(new ProcessStartInfo("msiexec.exe", arguments) { UseShellExecute = false })!;
            if (msiexec.WaitForExit((int)Msiexec.Limit.TotalMilliseconds)) return msiexec.ExitCode;
            msiexec.Kill();
            return Msiexec.TimedOut;
        }, Thread.Sleep);
        if (code != 0) log(Msiexec.Describe(code));
        return code;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder product);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
}
