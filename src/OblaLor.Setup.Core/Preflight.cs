/*
 * The checks made before the machine is changed, one rule each: the bundle's architecture, its
 * files, the free space the wanted apps need, and the setup lock. The Software Centre check is the
 * window's own, and comes before the checks that use the manifest it resolves.
 */
namespace OblaLor.Setup.Core;

public static class Preflight
{
    /// <summary>An install from the files the MSI laid out in the updater folder.</summary>
    public static readonly Check[] Order = [Check.ComputerType, Check.InstallerFiles, Check.DiskSpace, Check.OtherSetup];

    /// <summary>An install that downloads its files from Software Centre.</summary>
    public static readonly Check[] RemoteOrder = [Check.ComputerType, Check.SoftwareCentre, Check.DiskSpace, Check.OtherSetup];

    public static CheckResult Run(Check check, BundleManifest? manifest, string arch, IReadOnlyCollection<string> wanted,
        string updaterDirectory, IPreflightHost host)
    {
        switch (check)
        {
            case Check.ComputerType:
                return new CheckResult(manifest?.Arch is null || manifest.Arch == arch ? Blocker.None : Blocker.WrongVersion, 0, 0);
            case Check.InstallerFiles:
                return new CheckResult(DamagedFiles(manifest, updaterDirectory, host).Any() ? Blocker.Damaged : Blocker.None, 0, 0);
            case Check.DiskSpace:
                var needed = manifest?.Apps.Where(app => wanted.Contains(app.App) && (app.Arch == "any" || app.Arch == arch))
                    .Sum(app => app.InstallBytes) ?? 0;
                var free = host.FreeBytes(updaterDirectory);
                // An unknown amount of free space doesn't stop the install.
                return new CheckResult(free >= 0 && needed > free ? Blocker.DiskSpace : Blocker.None, needed, free);
            case Check.OtherSetup:
                return new CheckResult(host.ClaimSetupLock() ? Blocker.None : Blocker.Busy, 0, 0);
            default:
                throw new ArgumentOutOfRangeException(nameof(check), check, "Software Centre is checked by the window");
        }
    }

    /// <summary>The names of the manifest's files that are missing, or, for the setups, changed.</summary>
    public static IEnumerable<string> DamagedFiles(BundleManifest? manifest, string updaterDirectory, IPreflightHost host)
    {
        foreach (var app in manifest?.Apps ?? [])
        {
            var kind = app.App == SoftwareCentre.Updater ? PayloadKind.Updater
                : app.Role == "cab" ? PayloadKind.AddIn : PayloadKind.Setup;
            var path = new Wanted(kind, app.App, app.App, "").Destination(updaterDirectory, app.Arch == "any" ? manifest!.Arch ?? Catalog.MachineArch() : app.Arch);
            if (!host.FileExists(path) || kind == PayloadKind.Setup && host.Sha256(path) != app.Sha256)
                yield return Path.GetFileName(path);
        }
    }

    /// <summary>Software Centre's address of the current desktop installer MSI, which redirects to the file.</summary>
    public static string DownloadUrl(BundleManifest? manifest, string arch) =>
        $"{SoftwareCentre.BaseUrl.TrimEnd('/')}/v1/apps/oblalor-desktop-installer/windows/{arch}/stable/download";
}
