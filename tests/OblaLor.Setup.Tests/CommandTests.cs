using System.Diagnostics;

namespace OblaLor.Setup.Tests;

/// AlvoNia.exe's command line, run with README's start command and the stand-ins.
[Collection("Desktop")]
public class CommandTests
{
    static string SetupLog(Machine machine) => File.ReadAllText(Path.Combine(machine.Updater, "logs", "setup.log"));

    [Fact]
    public void InstallsRepairsAndUninstallsSilently()
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, "x64", "oblalor-desktop=2.0.0");

        Assert.Equal(0, ProgramTests.Start(machine, "install", "--silent").Code);
        Assert.EndsWith("Installed: Word add-in 1.0.0, Outlook add-in 1.0.0, OblaLor desktop app 2.0.0, OblaLor Desktop Doc Sync 1.0.0, OblaLor Doc Launcher 1.0.0\n", SetupLog(machine));
        Assert.Contains("OblaLor desktop app: 2.0.0", ProgramTests.Start(machine, "status", "--text").Output);

        // Outside the MSI, a repair that keeps the add-ins removes the old add-ins' product.
        var legacy = $"{LegacyAddIns.UpgradeCode} {{6F0E5A21-3C7D-4B8E-9A12-5D4C3B2A1F00}} 3.1.0";
        // The line takes the products.txt form that Windows.Register writes (upgrade code, product
        // code, version), so the repair sees a registered legacy product.
        machine.Products = [.. machine.Products, legacy];
        Assert.Equal(0, ProgramTests.Start(machine, "repair", "--silent").Code);
        Assert.Contains("Repairing without a window. Every app that's installed is put back over itself", SetupLog(machine));
        Assert.DoesNotContain(legacy, machine.Products);

        var uninstallLog = Path.Combine(Path.GetTempPath(), "OblaLor-uninstall.log");
        // Deleting the log first means the check below reads only this run's lines; File.Delete
        // doesn't throw on a missing file.
        File.Delete(uninstallLog);
        Assert.Equal(0, ProgramTests.Start(machine, "uninstall", "--silent").Code);
        Assert.Contains("OblaLor Doc Launcher was removed", File.ReadAllText(uninstallLog));
        Assert.Contains("OblaLor desktop app: not installed", ProgramTests.Start(machine, "status", "--text").Output);
    }

    [Fact]
    public void ASilentInstallThatCantGoOnExitsOne()
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, "arm64");

        Assert.Equal(1, ProgramTests.Start(machine, "install", "--silent").Code);
        Assert.Contains("The silent install stopped: this MSI carries the arm64 apps and this computer is x64", SetupLog(machine));
        // No OblaLor folder under Root shows the install stopped before any app was put in place.
        Assert.False(Directory.Exists(Path.Combine(machine.Root, "OblaLor")));
    }

    [Fact]
    public void CleanupUndoesWhatAFailedInstallLeftInTheJournal()
    {
        using var machine = new Machine();
        var host = new MachineHost(_ => { }, (_, _) => { });
        var settings = Path.Combine(machine.Updater, "updater-settings.json");
        var app = Path.Combine(machine.Root, "OblaLorDocLauncher");
        // The settings start at "beta" and the journal says to put back "stable", so the restored
        // text shows cleanup replayed the Settings step.
        host.Write(settings, "{ \"channel\": \"beta\" }");
        Rollback.Record(machine.Updater, host, new UndoStep(UndoKind.Settings, settings, "{ \"channel\": \"stable\" }"));
        Rollback.Record(machine.Updater, host, new UndoStep(UndoKind.App, app, null));
        // A current folder gives the App step something to remove.
        Directory.CreateDirectory(Path.Combine(app, "current"));

        Assert.Equal(0, ProgramTests.Start(machine, "cleanup").Code);
        Assert.Equal("{ \"channel\": \"stable\" }", File.ReadAllText(settings));
        Assert.False(Directory.Exists(app));
        Assert.False(File.Exists(Rollback.JournalPath(machine.Updater)));
    }

    [Fact]
    public void StopEndsTheRunningUpdaters()
    {
        using var machine = new Machine();
        var updater = Path.Combine(machine.Root, "OblalorUpdater.exe");
        // A copy of sleep under the updater's name stands in for a running updater, which stop
        // must end within five seconds.
        File.Copy("/bin/sleep", updater);
        using var running = Process.Start(new ProcessStartInfo(updater, "60") { UseShellExecute = false })!;

        Assert.Equal(0, ProgramTests.Start(machine, "stop").Code);
        Assert.True(running.WaitForExit(5000));
    }

    [Fact]
    public void DiscardRunsFromACopyThatRemovesItself()
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, "x64");
        var created = new List<string>();
        var deleted = new List<string>();
        // The watcher sees AlvoNia.exe's temporary copy being made in temp and then removed.
        using var temp = new FileSystemWatcher(Path.GetTempPath(), "OblaLorUninstall-*") { EnableRaisingEvents = true };
        temp.Created += (_, e) => { lock (created) created.Add(e.Name); };
        temp.Deleted += (_, e) => { lock (deleted) deleted.Add(e.Name); };

        // Returns once the copy and the cmd.exe it leaves behind have let go of its output.
        Assert.Equal(0, ProgramTests.StartWith(machine, new() { ["ALVONIA"] = Path.Combine(machine.Updater, "AlvoNia.exe") }, "discard").Code);

        var copy = Assert.Single(created);
        // The copy removes itself after discard returns, so this waits up to 50 × 100 ms = 5 s for
        // its deletion.
        for (var wait = 0; wait < 50 && !deleted.Contains(copy); wait++) Thread.Sleep(100);
        Assert.Contains(copy, deleted);
        Assert.Empty(machine.Products);
        Assert.False(Directory.Exists(machine.Updater));
    }

    [Fact]
    public void SwitchInstallsTheMsiFromDownloads()
    {
        using var machine = new Machine();
        var home = Directory.CreateDirectory(Path.Combine(machine.Root, "home", "Downloads")).Parent!.FullName;
        var msi = Path.Combine(home, "Downloads", "oblalor-desktop-installer-1.2.3.msi");
        machine.StandIn("msi", msi, "x64", "oblalor-desktop=1.2.3");
        // The layout installs a current version for switch to remove before it starts the 1.2.3
        // MSI.
        machine.StandIn("layout", machine.Updater, "x64");

        Assert.Equal(0, ProgramTests.StartWith(machine, new() { ["HOME"] = home }, "switch", msi).Code);
        Assert.Contains($"Removing every OblaLor install, then starting {msi}\nRemoving OblaLor for Windows {{", SetupLog(machine));
        Assert.Contains("The OblaLor installer was started", SetupLog(machine));
        // The installer was only started, so its registration can come after switch returns,
        // within 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!machine.Products.Any(line => line.EndsWith(" 1.2.3")) && DateTime.UtcNow < deadline) Thread.Sleep(100);
        // A single product, at 1.2.3, shows the earlier one was unregistered.
        Assert.EndsWith(" 1.2.3", Assert.Single(machine.Products));
        Assert.Contains("1.2.3", File.ReadAllText(Path.Combine(machine.Updater, "targeted-msi-manifest.json")));

        // The same MSI name outside the Downloads folder under HOME makes switch exit with 1.
        Assert.Equal(1, ProgramTests.StartWith(machine, new() { ["HOME"] = home }, "switch", Path.Combine(machine.Root, "oblalor-desktop-installer-1.2.3.msi")).Code);
    }
}
