/*
 * Tests the real host on a temporary Machine. What MachinePaths lists is carried out on disk, and
 * anything else throws InvalidOperationException. Also covers editing the updater's record of
 * installed apps and reading problems from the updater's log.
 */
namespace OblaLor.Setup.Tests;

public class MachineHostTests
{
    [Fact]
    public void DoesWhatMachinePathsAllowsAndRefusesTheRest()
    {
        using var machine = new Machine();
        var host = new MachineHost(_ => { }, (_, _) => { });
        var settings = Path.Combine(machine.Updater, "updater-settings.json");

        // A settings file that doesn't exist yet reads as empty.
        Assert.Equal("", host.Read(settings));
        host.Write(settings, "{}");
        Assert.Equal("{}", host.Read(settings));
        var app = Path.Combine(machine.Root, "OblaLor");
        Directory.CreateDirectory(Path.Combine(app, "current"));
        // The app folder is removed together with its contents.
        host.RemoveFolder(app);
        Assert.False(Directory.Exists(app));
        host.Delete(settings);
        Assert.False(File.Exists(settings));

        Assert.Throws<InvalidOperationException>(() => host.Write(Path.Combine(machine.Updater, "other.json"), "{}"));
        Assert.Throws<InvalidOperationException>(() => host.Read("/etc/hostname"));
        Assert.Throws<InvalidOperationException>(() => host.Delete(Path.Combine(machine.Root, "OblaLor", "OblaLor.exe")));
        Assert.Throws<InvalidOperationException>(() => host.Run("/bin/sh", "-c true"));
        // Arguments must match exactly: "--force" alone is allowed, but with "--quiet" added it is
        // refused.
        Assert.Throws<InvalidOperationException>(() => host.Run(Path.Combine(machine.Updater, "OblalorUpdater.exe"), "--force --quiet"));
        Assert.Throws<InvalidOperationException>(() => host.Start("/bin/true"));
        Assert.Throws<InvalidOperationException>(() => host.RemoveFolder(machine.Root));
        Assert.Throws<InvalidOperationException>(() => host.HideUninstallEntry("SomethingElse"));
        // Only add-ins can be forgotten; the desktop app is refused.
        Assert.Throws<InvalidOperationException>(() => host.ForgetInstalledApp("oblalor-desktop"));
    }

    [Fact]
    public void ForgettingAnAddInDropsItFromTheUpdatersRecord()
    {
        using var machine = new Machine();
        Directory.CreateDirectory(machine.Updater);
        File.WriteAllText(MachineHost.VersionFile, "{\"oblalor-word\":\"1.0.0\",\"oblalor-outlook\":\"1.0.0\"}");

        new MachineHost(_ => { }, (_, _) => { }).ForgetInstalledApp("oblalor-word");

        // Only the forgotten key goes, and the rest is written back as compact JSON.
        Assert.Equal("{\"oblalor-outlook\":\"1.0.0\"}", File.ReadAllText(MachineHost.VersionFile));
    }

    [Fact]
    public void UpdaterProblemsComeFromItsLogSinceItLastStarted()
    {
        using var machine = new Machine();
        Directory.CreateDirectory(Path.Combine(machine.Updater, "logs"));
        // The log has a warning before the updater's start line, then an error, then an info line.
        File.WriteAllLines(Path.Combine(machine.Updater, "logs", "updater.log"),
        [
            "10:00 WARN old problem",
            "10:01 INFO OblalorUpdater 1.2.0 from /u",
            "10:02 ERROR oblalor-word is locked",
            "10:03 INFO done",
        ]);

        // Only lines after the latest start line count, and of those only the error is returned,
        // stripped of its time and level.
        Assert.Equal(["oblalor-word is locked"], new MachineHost(_ => { }, (_, _) => { }).UpdaterProblems(machine.Updater));
    }
}
