/*
 * Tests the install plan: per-app decisions, version comparison, the updater settings text, the
 * progress lines, and a full run against FakeHost, including rollback when a setup fails. The plan
 * reads an InstallRequest, with "/u" as the updater folder and "/la" as the app folder. It acts
 * only through the IInstallerHost it is given.
 */
namespace OblaLor.Setup.Tests;

public class InstallPlanTests
{
    static readonly AppChoice Desktop = Catalog.Apps.Single(app => app.App == "oblalor-desktop");

    /// <summary>
    /// Only the desktop app varies here: it is turned off, installed or bundled as asked. A null
    /// bundle means there is no bundle map at all.
    /// </summary>
    static InstallRequest Request(string installed = null, string bundled = null, bool off = false, bool repair = false,
        string channel = "stable", string saved = "stable") =>
        new(channel, new Dictionary<string, string>(), "/u", "/la", "x64",
            Off: off ? ["oblalor-desktop"] : [],
            Installed: installed is null ? new Dictionary<string, string>() : new() { ["oblalor-desktop"] = installed },
            Bundle: bundled is null ? null : new Dictionary<string, string> { ["oblalor-desktop"] = bundled },
            SavedUpdaterChannel: saved, Repair: repair);

    /// <summary>
    /// Cases follow the order Decide weighs them. A turned-off app is removed only when installed,
    /// and a null Installed map counts as nothing installed. Repair installs a missing app and
    /// updates even over a newer install (0.9.0 bundled over 1.0.0). Otherwise a newer bundle
    /// updates, with parts compared as numbers (1.10.0 beats 1.2.0). An equal version on a channel
    /// other than the saved one is retargeted, and an older bundle on the same channel does
    /// nothing.
    /// </summary>
    public static TheoryData<InstallRequest, AppAction> Decisions => new()
    {
        { Request(installed: "1.0.0", off: true), AppAction.Remove },
        { Request(off: true), AppAction.None },
        { Request(off: true) with { Installed = null }, AppAction.None },
        { Request(repair: true), AppAction.Install },
        { Request(installed: "1.0.0", bundled: "0.9.0", repair: true), AppAction.Update },
        { Request(installed: "1.2.0", bundled: "1.10.0", channel: "beta"), AppAction.Update },
        { Request(installed: "1.2.0", bundled: "1.2.0", channel: "beta"), AppAction.Retarget },
        { Request(installed: "1.2.0", bundled: "1.1.0"), AppAction.None },
    };

    [Theory]
    [MemberData(nameof(Decisions))]
    public void DecideChecksOffThenMissingThenRepairThenOlderThenChannel(InstallRequest request, AppAction action) =>
        Assert.Equal(action, InstallPlan.Decide(request, Desktop));

    /// <summary>
    /// Missing parts count as zero and parts compare as numbers. A numeric suffix sorts before the
    /// bare version and by its number (3 before 10), while a non-numeric suffix compares equal to
    /// none.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.0-3", "1.0", -1)]
    [InlineData("1.0-3", "1.0-10", -1)]
    [InlineData("1.0-beta", "1.0", 0)]
    public void CompareVersions(string left, string right, int sign) =>
        Assert.Equal(sign, Math.Sign(InstallPlan.CompareVersions(left, right)));

    [Fact]
    public void UpdaterSettingsKeepOnlyKnownChannelsAndSortedOffApps()
    {
        // Per-app channels that are unknown ("nightly") or empty are dropped. Off apps are
        // deduplicated, stripped of blanks and sorted.
        var text = InstallPlan.UpdaterSettings("beta",
            new Dictionary<string, string> { ["oblalor-word"] = "alpha", ["oblalor-desktop"] = "", ["oblalor-outlook"] = "nightly" },
            ["oblalor-outlook", "", "oblalor-doc-launcher", "oblalor-outlook"]);

        Assert.Equal("{\n  \"channel\": \"beta\",\n  \"apps\": [\n    { \"app\": \"oblalor-word\", \"channel\": \"alpha\" }\n  ],\n"
            + "  \"off\": [\"oblalor-doc-launcher\", \"oblalor-outlook\"]\n}\n", text);
        // Without off apps the "off" key is left out entirely. An unknown main channel throws
        // instead of being dropped.
        Assert.Equal("{\n  \"channel\": \"stable\",\n  \"apps\": []\n}\n", InstallPlan.UpdaterSettings("stable", new Dictionary<string, string>()));
        Assert.Throws<ArgumentException>(() => InstallPlan.UpdaterSettings("nightly", new Dictionary<string, string>()));
    }

    /// <summary>
    /// A fresh machine: nothing installed, an empty bundle, and every app's channel left empty.
    /// </summary>
    static InstallRequest Fresh(params string[] off) =>
        new("stable", Catalog.Apps.ToDictionary(app => app.App, _ => ""), "/u", "/la", "x64", Off: off,
            Installed: new Dictionary<string, string>(), Bundle: new Dictionary<string, string>(), SavedUpdaterChannel: "stable",
            SavedAppChannels: new Dictionary<string, string>());

    [Fact]
    public void ProgressLinesNameTheAddInsAndEachChangedApp()
    {
        // The Word and Outlook add-ins share one line, and an app that is turned off gets no line.
        Assert.Equal(
            ["Word and Outlook Add-Ins False", "OblaLor desktop app False", "OblaLor Doc Launcher False"],
            InstallPlan.ProgressLines(Fresh("oblalor-desktop-doc-sync")).Select(line => $"{line.Name} {line.Removing}"));

        // Everything is turned off with only the desktop app installed, so just the add-ins line
        // and the desktop line appear, both marked as removing.
        var removing = Fresh([.. Catalog.Apps.Select(app => app.App)]) with { Installed = new Dictionary<string, string> { ["oblalor-desktop"] = "1.0.0" } };
        Assert.Equal(["Word and Outlook Add-Ins True", "OblaLor desktop app True"],
            InstallPlan.ProgressLines(removing).Select(line => $"{line.Name} {line.Removing}"));
    }

    [Fact]
    public void RunJournalsEachChangeAndStartsTheAppsOnceItIsForgotten()
    {
        var host = new FakeHost();
        // With the doc launcher off there are three steps: the updater, the desktop app and
        // document sync.
        InstallPlan.Run(Fresh("oblalor-doc-launcher"), host);

        // The rollback journal is rewritten before every step so a failure can undo what was done,
        // and progress starts at 0/3. After the journal is deleted, the add-ins are forgotten, the
        // updater runs again, and only then is the document sync app started.
        Assert.Equal(
        [
            "write rollback.json", "write updater-settings.json", "progress 0/3",
            "write rollback.json", "run OblalorUpdater.exe --force", "progress 1/3",
            "write rollback.json", "run oblalor-desktop-win-x64-Setup.exe --silent", "write sc-settings.json", "progress 2/3",
            "write rollback.json", "run oblalor-desktop-doc-sync-win-x64-Setup.exe --silent", "write sc-settings.json", "progress 3/3",
            "delete rollback.json", "forget oblalor-word", "forget oblalor-outlook", "run OblalorUpdater.exe --force",
            "start OblaLorDocumentSync.exe",
        ], host.Calls);
        Assert.Contains("\"off\": [\"oblalor-doc-launcher\"]", host.Files["/u/updater-settings.json"]);
    }

    [Fact]
    public void AFailedSetupUndoesWhatWasJournaled()
    {
        var host = new FakeHost();
        host.Folders.Add("/la/OblaLor");
        // The third step, the document sync setup, exits with 3.
        host.Exits["oblalor-desktop-doc-sync-win-x64-Setup.exe --silent"] = 3;

        // Rollback undoes the journaled work: the settings file is deleted, the app folder
        // removed, the updater uninstalled and the journal itself deleted. No leftovers remain and
        // no cleanup is scheduled.
        var failure = Assert.Throws<InstallFailedException>(() => InstallPlan.Run(Fresh(), host));

        Assert.Contains("exited 3", failure.Message);
        Assert.Empty(failure.Leftovers);
        Assert.False(failure.Cancelled);
        Assert.DoesNotContain("start OblaLorDocumentSync.exe", host.Calls);
        Assert.False(host.Exists("/u/updater-settings.json"));
        Assert.False(host.Exists("/la/OblaLor"));
        Assert.Contains("run OblalorUpdater.exe --uninstall", host.Calls);
        Assert.False(host.Exists("/u/rollback.json"));
        Assert.False(host.Cleanup);
    }
}
