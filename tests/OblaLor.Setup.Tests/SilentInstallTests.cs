/*
 * Runs SilentInstall.Run with a fixed Snapshot, updater folder "/u", folder "/la" and an x64
 * computer, then checks the exit code and the last line logged. FakeHost takes the log, and
 * FakePreflight answers for the lock, the files and the free space. The install itself is a
 * delegate, so each test can see whether it ran, read the request it got, or make it throw.
 */
namespace OblaLor.Setup.Tests;

public class SilentInstallTests
{
    const string Manifest = """{ "arch": "x64", "apps": [ { "app": "oblalor-desktop", "arch": "x64", "role": "exe", "sha256": "h", "installBytes": 500 } ] }""";

    static Snapshot Snapshot(string manifest = Manifest, params string[] off) =>
        new("stable", new Dictionary<string, string>(), new HashSet<string>(off), new Dictionary<string, string>(),
            new Dictionary<string, string>(), BundleManifest.Read(manifest));

    static int Run(FakeHost host, FakePreflight preflight, Snapshot snapshot, Action<InstallRequest, IInstallerHost> run = null) =>
        SilentInstall.Run(() => snapshot, "/u", "/la", "x64", host, preflight, run ?? ((_, _) => { }));

    /// <summary>
    /// Puts the one setup named in the manifest under /u/setups with the hash "h" that the manifest
    /// expects, so the file check passes.
    /// </summary>
    static FakePreflight Laid()
    {
        var preflight = new FakePreflight();
        preflight.Files["/u/setups/oblalor-desktop-win-x64-Setup.exe"] = "h";
        return preflight;
    }

    [Fact]
    public void StopsEarlyWithoutTheLockForTheSlimInstallerAndWithEveryAppOff()
    {
        var host = new FakeHost();
        Assert.Equal(SilentInstall.Failed, Run(host, new FakePreflight { Lock = false }, Snapshot()));
        Assert.Equal("Another OblaLor setup is running, so the silent install stopped", host.Logged.Last());

        Assert.Equal(SilentInstall.Failed, Run(host, Laid(), Snapshot("""{ "arch": "x64", "slim": true, "apps": [] }""")));
        Assert.StartsWith("The slim installer", host.Logged.Last());

        var ran = false;
        // Turning off every catalog app is not a failure: Run returns Ok and logs that there is
        // nothing to install, without calling the delegate.
        Assert.Equal(SilentInstall.Ok, Run(host, Laid(), Snapshot(Manifest, [.. Catalog.Apps.Select(app => app.App)]), (_, _) => ran = true));
        Assert.Equal("Every app is turned off, so there's nothing to install", host.Logged.Last());
        Assert.False(ran);
    }

    [Fact]
    public void TheFirstFailingCheckIsLoggedAndNothingRuns()
    {
        var host = new FakeHost();
        var preflight = Laid();
        preflight.Free = 100;
        var ran = false;

        Assert.Equal(SilentInstall.Failed, Run(host, preflight, Snapshot(), (_, _) => ran = true));
        Assert.Equal("The silent install stopped: needs 500 bytes and 100 are free", host.Logged.Last());
        Assert.False(ran);

        // Free space is still 100 here, yet the missing file is what gets logged, so the file
        // check is reported ahead of the space check.
        preflight.Files.Clear();
        Assert.Equal(SilentInstall.Failed, Run(host, preflight, Snapshot()));
        Assert.Equal("The silent install stopped: missing or changed: oblalor-desktop-win-x64-Setup.exe", host.Logged.Last());

        // The pattern includes the following "apps" key, so only the bundle's arch changes to
        // arm64 while the app entry stays x64.
        Assert.Equal(SilentInstall.Failed, Run(host, Laid(), Snapshot(Manifest.Replace("\"arch\": \"x64\", \"apps\"", "\"arch\": \"arm64\", \"apps\""))));
        Assert.Equal("The silent install stopped: this MSI carries the arm64 apps and this computer is x64", host.Logged.Last());
    }

    [Fact]
    public void AFailedInstallExitsOneAndASuccessfulOneLogsWhatIsInstalled()
    {
        var host = new FakeHost();
        Assert.Equal(SilentInstall.Failed, Run(host, Laid(), Snapshot(),
            (_, _) => throw new InstallFailedException("setup exited 2", [], false, null)));
        Assert.Equal("The silent install failed: setup exited 2", host.Logged.Last());

        InstallRequest seen = null;
        Assert.Equal(SilentInstall.Ok, Run(host, Laid(), Snapshot(), (request, _) => seen = request));
        Assert.Equal("Installed: nothing", host.Logged.Last());
        Assert.Contains("Installing without a window", host.Logged);
        Assert.Equal("", seen.AppChannels["oblalor-desktop"]);
    }
}
