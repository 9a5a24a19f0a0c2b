/*
 * Tests the allow-lists behind the real host. Each lookup resolves a request to its listed entry
 * or returns null, and Inside decides whether a path lies below a folder.
 */
namespace OblaLor.Setup.Tests;

public class MachinePathsTests
{
    [Fact]
    public void ARequestMatchesOnlyWhatIsListedAndGetsTheListedEntryBack()
    {
        using var machine = new Machine();
        var settings = Path.Combine(machine.Updater, "updater-settings.json");
        // The path is normalized and compared without regard to case, and the listed spelling is
        // returned.
        Assert.Equal(settings, MachinePaths.ToWrite(Path.Combine(machine.Updater, "logs", "..", "Updater-Settings.JSON")));
        Assert.Null(MachinePaths.ToWrite(Path.Combine(machine.Updater, "settings.json")));

        var updater = Path.Combine(machine.Updater, "OblalorUpdater.exe");
        Assert.Equal((updater, "--force"), MachinePaths.ToRun(updater, "--force"));
        // Arguments, unlike paths, are compared with case.
        Assert.Null(MachinePaths.ToRun(updater, "--Force"));
        Assert.NotNull(MachinePaths.ToRun(Path.Combine(machine.Updater, "setups", "oblalor-doc-launcher-win-arm64-Setup.exe"), "--silent"));
        // The doc launcher's setup is listed for arm64, but no Word setup is listed at all.
        Assert.Null(MachinePaths.ToRun(Path.Combine(machine.Updater, "setups", "oblalor-word-win-x64-Setup.exe"), "--silent"));

        // Folder matching ignores case and returns the listed spelling. The flag is true for the
        // app folder and false for the updater folder.
        Assert.Equal((Path.Combine(machine.Root, "OblaLor"), true), MachinePaths.ToRemove(Path.Combine(machine.Root, "oblalor")));
        Assert.Equal((machine.Updater, false), MachinePaths.ToRemove(machine.Updater));
        Assert.Null(MachinePaths.ToRemove(Path.Combine(machine.Updater, "cache")));
        Assert.Equal("OblaLorDocLauncher", MachinePaths.ToHide("oblalordoclauncher"));
        Assert.Null(MachinePaths.ToForget("oblalor-desktop"));
        Assert.NotNull(MachinePaths.ToStart(Path.Combine(machine.Root, "OblaLor", "current", "OblaLor.exe")));
    }

    [Fact]
    public void InsideMeansBelowTheFolderItself()
    {
        Assert.True(MachinePaths.Inside("/u/logs", "/u/logs/a.log"));
        Assert.False(MachinePaths.Inside("/u/logs", "/u/logs2/a.log"));
        // The folder itself is not inside, even with a trailing separator, and neither is a path
        // that merely starts with the folder's name.
        Assert.False(MachinePaths.Inside("/u/logs/", "/u/logs"));
    }
}
