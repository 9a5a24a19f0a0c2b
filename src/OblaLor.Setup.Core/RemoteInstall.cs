/*
 * What an install from Software Centre has to download, and the manifest those files make for
 * the checks that follow the Software Centre check.
 */
namespace OblaLor.Setup.Core;

public static class RemoteInstall
{
    /// <summary>Every app turned off is a removal, which downloads nothing.</summary>
    public static bool IsUninstall(InstallRequest request) => Catalog.Apps.All(app => InstallPlan.IsOff(request, app.App));

    /// <summary>The updater when it isn't there yet, then the file of each app the plan installs or updates.</summary>
    public static IReadOnlyList<Wanted> Wanted(InstallRequest request, bool updaterPresent)
    {
        var wanted = new List<Wanted>();
        if (IsUninstall(request)) return wanted;
        if (!updaterPresent) wanted.Add(new Wanted(PayloadKind.Updater, SoftwareCentre.Updater, "the OblaLor updater", request.UpdaterChannel));
        foreach (var app in Catalog.Apps.Where(app => InstallPlan.Decide(request, app) is AppAction.Install or AppAction.Update))
            wanted.Add(new Wanted(app.Velopack ? PayloadKind.Setup : PayloadKind.AddIn, app.App, app.Display, InstallPlan.ChannelFor(request, app.App)));
        return wanted;
    }

    /// <summary>The resolved files as this computer's manifest; a file's size stands for the room it needs.</summary>
    public static BundleManifest Manifest(IReadOnlyList<RemoteFile> files, string arch) =>
        new(arch, false, [.. files.Select(file => new BundleApp(file.Wanted.App, arch, file.Wanted.Role, file.Sha256, file.Size))]);
}
