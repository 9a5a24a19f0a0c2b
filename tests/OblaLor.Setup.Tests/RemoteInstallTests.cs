/*
 * Tests choosing what to download for a remote install, when to replace an existing installer, and
 * how setup versions are shown and compared.
 */
namespace OblaLor.Setup.Tests;

public class RemoteInstallTests
{
    /// <summary>
    /// The main channel is beta, the desktop app is on alpha, and the Word add-in is already
    /// installed.
    /// </summary>
    static InstallRequest Request(params string[] off) =>
        new("beta", new Dictionary<string, string> { ["oblalor-desktop"] = "alpha" }, "/u", "/la", "x64", Off: off,
            Installed: new Dictionary<string, string> { ["oblalor-word"] = "1.0.0" }, SavedUpdaterChannel: "beta");

    [Fact]
    public void WantsTheUpdaterWhenItIsMissingAndEachAppThePlanInstalls()
    {
        // The updater comes first when it is missing. Word is skipped as installed, the desktop
        // app keeps its own channel, the others take beta, and the app that is turned off is left
        // out.
        Assert.Equal(
        [
            "Updater oblalor-updater beta", "AddIn oblalor-outlook beta", "Setup oblalor-desktop alpha", "Setup oblalor-doc-launcher beta",
        ], RemoteInstall.Wanted(Request("oblalor-desktop-doc-sync"), updaterPresent: false).Select(wanted => $"{wanted.Kind} {wanted.App} {wanted.Channel}"));
        Assert.DoesNotContain(RemoteInstall.Wanted(Request(), updaterPresent: true), wanted => wanted.Kind == PayloadKind.Updater);
        // With every app turned off nothing is wanted, not even the missing updater.
        Assert.Empty(RemoteInstall.Wanted(Request([.. Catalog.Apps.Select(app => app.App)]), updaterPresent: false));
    }

    [Fact]
    public void AWorkingInstallIsKeptAndEverythingElseReplaced()
    {
        // The install is kept only with a config, at least one installed app and updates being
        // taken; lacking any one of these replaces it.
        Assert.False(InstallerSwitch.Replace(hasConfig: true, installedCount: 2, takingUpdates: true));
        Assert.True(InstallerSwitch.Replace(hasConfig: false, installedCount: 2, takingUpdates: true));
        Assert.True(InstallerSwitch.Replace(hasConfig: true, installedCount: 0, takingUpdates: true));
        Assert.True(InstallerSwitch.Replace(hasConfig: true, installedCount: 2, takingUpdates: false));
    }

    [Fact]
    public void SetupVersionsCompareWithoutTheirBuildAndNeverWhenUnknown()
    {
        // Build metadata after "+" is cut off for display and comparison, and an unknown installed
        // version never counts as older.
        Assert.Equal("1.4.0", SetupVersion.Show("1.4.0+3f2a9c"));
        Assert.Equal("unknown", SetupVersion.Show(null));
        Assert.True(SetupVersion.InstalledIsOlder("1.3.9+aa", "1.4.0+bb"));
        Assert.False(SetupVersion.InstalledIsOlder("1.4.0+aa", "1.4.0+bb"));
        Assert.False(SetupVersion.InstalledIsOlder(null, "1.4.0"));
    }
}
