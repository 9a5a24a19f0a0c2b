/*
 * Drives the real SetupForm on the shared desktop against Software Centre. Machine prepares a
 * temporary computer and its published folder, and Centre serves that folder while it is alive.
 * RemoteSetup(bootstrap: true) puts the form in the mode that downloads the updater itself. Each
 * test waits for named pages such as Picker, Blocked and Failed, then reads labels, the setup log
 * and the files left behind.
 */
using System.Windows.Forms;

namespace OblaLor.Setup.Tests;

/// The setup's downloads from Software Centre, with its stand-in.
[Collection("Desktop")]
public class SoftwareCentreTests(Desktop desktop)
{
    [Fact]
    public void TheBootstrapChecksSoftwareCentreAndRefusesWhatOblaLorDidntSign()
    {
        using var machine = new Machine();
        var folder = machine.Centre();
        using var centre = new Centre(folder);
        using var remote = new RemoteSetup(bootstrap: true);
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install, remote: remote));
        try
        {
            window.WaitFor("Picker");
            var checks = window.Field<Control>("_checks").AccessibleName;
            Assert.Contains("Software Centre done Connected", checks);
            Assert.Contains("Free disk space done", checks);
            window.Press("_install");
            window.WaitFor("Failed", 90);
            Assert.Equal("OblaLor couldn’t be installed", window.Text("_status"));
            Assert.StartsWith("The download of the OblaLor updater isn’t signed by OblaLor", window.Text("_step"));
            var log = File.ReadAllText(Path.Combine(machine.Updater, "logs", "setup.log"));
            Assert.Contains("Looking up OblaLor Doc Launcher (oblalor-doc-launcher) on stable", log);
            Assert.Contains("Downloading the OblaLor updater 1.0.0 (OblalorUpdater.exe) from stable", log);
            Assert.Contains("OblalorUpdater.exe isn't signed", log);
            // After the unsigned download is refused, only the logs folder is left in the updater
            // folder, so nothing from the download is kept.
            Assert.Equal(["logs"], Directory.GetFileSystemEntries(machine.Updater).Select(Path.GetFileName));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void AnAppWithNoReleaseOnItsChannelOffersTheChannels()
    {
        using var machine = new Machine();
        var folder = machine.Centre();
        // With the Doc Launcher's published folder deleted, the app has no release on stable, and
        // the install turns that into a blocker.
        Directory.Delete(Path.Combine(folder, "oblalor-doc-launcher"), true);
        using var centre = new Centre(folder);
        using var remote = new RemoteSetup(bootstrap: true);
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install, remote: remote));
        try
        {
            window.WaitFor("Picker");
            window.Press("_install");
            window.WaitFor("Blocked", 90);
            Assert.Equal("OblaLor Doc Launcher isn’t available", window.Text("_status"));
            Assert.Equal("Choose another channel", window.Text("_install"));
            window.Press("_install");
            Assert.Equal("Picker", window.Page);
            Assert.True(window.Visible("_channelHeading"));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void SoftwareCentreNotAnsweringBlocksUntilItDoes()
    {
        using var machine = new Machine();
        var folder = machine.Centre();
        using var remote = new RemoteSetup(bootstrap: true);
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install, remote: remote));
        try
        {
            // Centre is not started yet, so the lookup can't connect; the long timeout covers
            // however long that takes to give up.
            window.WaitFor("Blocked", 120);
            Assert.Equal("Can’t reach Software Centre", window.Text("_status"));
            // Centre starts only now, so pressing the button shows that the blocked page retries
            // and reaches the picker once Software Centre answers.
            using var centre = new Centre(folder);
            window.Press("_install");
            window.WaitFor("Picker");
        }
        finally { window.Close(); }
    }

    [Fact]
    public void ADamagedInstallerIsDownloadedAgainToReplaceIt()
    {
        using var machine = new Machine();
        var folder = machine.Centre("oblalor-desktop-installer=1.2.3");
        machine.StandIn("layout", machine.Updater, "x64");
        File.AppendAllText(Path.Combine(machine.Updater, "setups", "oblalor-desktop-win-x64-Setup.exe"), "changed");
        // Published under another name first, which must not replace the file of that name in Downloads.
        var published = Path.Combine(folder, "oblalor-desktop-installer", "x64", "stable", "1.2.3", "oblalor-desktop-installer-1.2.3.msi");
        var other = Path.Combine(Path.GetDirectoryName(published)!, "notes.txt");
        File.Move(published, other);
        // This is the real user's Downloads folder, so the finally block deletes the notes.txt
        // written here.
        var downloads = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName;
        File.WriteAllText(Path.Combine(downloads, "notes.txt"), "mine");
        using var centre = new Centre(folder);
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install));
        try
        {
            window.WaitFor("Blocked");
            window.Press("_install");
            // The first attempt finds no file named as the installer. The next assertion shows the
            // user's notes.txt still holds "mine".
            desktop.Until(() => window.Text("_log").Contains("Couldn't download the right installer"), "the refusal");
            Assert.Equal("mine", File.ReadAllText(Path.Combine(downloads, "notes.txt")));
            File.Move(other, published);
            window.WaitFor("Blocked");
            window.Press("_install");
            // With the MSI back under its own name, the form closes and hands over the downloaded
            // MSI through ReplacementMsi, with result 0.
            desktop.Until(() => desktop.Do(() => window.Form.IsDisposed), "the setup to close for the new installer");
            var msi = Path.Combine(downloads, "oblalor-desktop-installer-1.2.3.msi");
            Assert.Equal(msi, desktop.Do(() => window.Form.ReplacementMsi));
            Assert.True(File.Exists(msi));
            Assert.Equal(0, desktop.Do(() => window.Form.Result));
        }
        finally { window.Close(); File.Delete(Path.Combine(downloads, "notes.txt")); }
    }

    [Fact]
    public void TheWrongArchitecturesInstallerHandsOverToTheRightOne()
    {
        using var machine = new Machine();
        var folder = machine.Centre("oblalor-desktop-installer=1.2.3");
        // The folder is laid out for arm64 on an x64 computer, so the setup stops at the
        // wrong-architecture check.
        machine.StandIn("layout", machine.Updater, "arm64");
        var home = Directory.CreateDirectory(Path.Combine(machine.Root, "home")).FullName;
        var log = Path.Combine(machine.Updater, "logs", "setup.log");
        using var centre = new Centre(folder);
        // HOME sets where the program's Downloads folder lies, and the last assertion relies on
        // that. The program runs on its own task so the test can type into it.
        var setup = Task.Run(() => ProgramTests.StartWith(machine, new() { ["HOME"] = home, ["ALVONIA"] = Path.Combine(machine.Updater, "AlvoNia.exe") }));

        desktop.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("this computer is x64"), "the wrong architecture");
        Thread.Sleep(1000);
        // The keystroke goes to whichever window has focus, so it is sent only after the log shows
        // the architecture check and a second has passed.
        WindowJobTests.Xdotool("key Return");

        Assert.Equal(0, setup.Result.Code);
        // The new installer rewrites the manifest in the updater folder for x64, which shows that
        // the handover ran.
        desktop.Until(() => File.ReadAllText(Path.Combine(machine.Updater, "targeted-msi-manifest.json")).Contains("\"arch\": \"x64\""), "the right installer");
        Assert.Contains($"Removing every OblaLor install, then starting {Path.Combine(home, "Downloads", "oblalor-desktop-installer-1.2.3.msi")}", File.ReadAllText(log));
    }
}
