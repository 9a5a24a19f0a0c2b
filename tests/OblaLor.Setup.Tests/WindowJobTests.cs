/*
 * Drives SetupForm on the shared desktop in its Install, Modify and Uninstall modes against a
 * temporary Machine. Tests wait for named pages, press buttons by field name, and read labels,
 * files and logs. Where a click or key needs real input events, Xdotool sends them to the display.
 * The Modify and Uninstall tests first install every app with the program's silent install.
 */
using System.Windows.Forms;

namespace OblaLor.Setup.Tests;

/// The window's jobs, from an updater folder laid out as the targeted MSI does, with the stand-ins.
[Collection("Desktop")]
public class WindowJobTests(Desktop desktop)
{
    [Fact]
    public void InstallsFromTheUpdaterFolderAndGetStartedOpensTheApp()
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, "x64", "oblalor-desktop=2.0.0");
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install));
        try
        {
            window.WaitFor("Picker");
            window.Press("_install");
            // Pressing install switches to the Installing page at once, before the install
            // completes.
            Assert.Equal("Installing", window.Page);
            window.WaitFor("Installed", 90);
            Assert.Equal("OblaLor is installed", window.Text("_status"));
            Assert.Equal(0, desktop.Do(() => window.Form.Result));

            // Get started launches the desktop app, which writes started.log under the machine
            // root, and then closes the form.
            window.Press("_getStarted");
            var started = Path.Combine(machine.Root, "OblaLor", "started.log");
            desktop.Until(() => File.Exists(started), "the desktop app to start");
            Assert.Contains("OblaLor.exe", File.ReadAllText(started));
            Assert.True(desktop.Do(() => window.Form.IsDisposed));
        }
        finally { window.Close(); }
    }

    /// Installs every app silently from a laid-out updater folder, as a deployment tool would.
    static void Installed(Machine machine, params string[] layout)
    {
        // Extra layout arguments, such as app versions, follow the architecture. A non-zero exit
        // fails the test at once.
        machine.StandIn(["layout", machine.Updater, "x64", .. layout]);
        Assert.Equal(0, ProgramTests.Start(machine, "install", "--silent").Code);
    }

    [Fact]
    public void ModifyRepairs()
    {
        using var machine = new Machine();
        Installed(machine);
        // Deleting the app's executable damages the install, so Repair has something to put back.
        File.Delete(Path.Combine(machine.Root, "OblaLor", "current", "OblaLor.exe"));
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Modify));
        try
        {
            // In Modify mode the picker is there as soon as the window opens, with no wait.
            Assert.Equal("Picker", window.Page);
            Assert.Equal("Repair", window.Text("_install"));
            window.Press("_install");
            window.WaitFor("Installed", 90);
            Assert.Equal("OblaLor was repaired", window.Text("_status"));
            Assert.True(File.Exists(Path.Combine(machine.Root, "OblaLor", "current", "OblaLor.exe")));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void ModifyShowsTheChannelsAndDetailsAndMovesAnAppToAnotherChannel()
    {
        using var machine = new Machine();
        Installed(machine);
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Modify));
        try
        {
            window.WaitFor("Picker");
            var heading = desktop.Do(() => window.Field<Control>("_heading").PointToScreen(new System.Drawing.Point(20, 20)));
            // Ctrl stays down until the window has read it with the click.
            Xdotool($"mousemove {heading.X} {heading.Y} keydown ctrl");
            try
            {
                // Polling ModifierKeys until it reports Ctrl confirms the key is down before the
                // click is sent.
                desktop.Until(() => desktop.Do(() => Control.ModifierKeys) == Keys.Control, "Ctrl to be down");
                Xdotool("click 1");
                // The Ctrl-click on the heading reveals the channels and turns the button into
                // Apply changes. That button stays disabled until a channel changes.
                desktop.Until(() => window.Text("_install") == "Apply changes", "the update channels");
            }
            finally { Xdotool("keyup ctrl"); }
            Assert.False(desktop.Do(() => window.Field<Control>("_install").Enabled));

            window.Press("_details");
            Assert.Equal("OblaLor details", window.Text("_status"));
            var details = window.Text("_step");
            Assert.Contains("OblaLor desktop app: 1.0.0", details);
            // On the details page the main button copies the details text to the clipboard and
            // relabels itself Copied.
            window.Press("_install");
            Assert.Equal("Copied", window.Text("_install"));
            Assert.Equal(details, desktop.Do(Clipboard.GetText));
            window.Press("_cancel");
            Assert.Equal("Picker", window.Page);

            // _apps maps each app id to its channel box. SelectedItem is read by reflection
            // because the box is handled only as a Control.
            var box = desktop.Do(() => (Control)window.Field<System.Collections.IDictionary>("_apps")["oblalor-desktop"]);
            desktop.Do(() => box.Focus());
            // Two presses of Down move the desktop app's box to beta.
            Xdotool("key Down Down");
            desktop.Until(() => desktop.Do(() => box.GetType().GetProperty("SelectedItem").GetValue(box)) as string == "beta", "beta to be chosen");
            Assert.True(desktop.Do(() => window.Field<Control>("_install").Enabled));
            window.Press("_install");
            window.WaitFor("Installed", 90);
            Assert.Equal("Your changes were applied", window.Text("_status"));
            // The chosen channel is written to sc-settings.json in the app folder.
            Assert.Contains("\"beta\"", File.ReadAllText(Path.Combine(machine.Root, "OblaLor", "sc-settings.json")));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void UninstallCarriesOnFromTheStepThatFailed()
    {
        using var machine = new Machine();
        Installed(machine);
        // A file named in-use in the Word add-in's version folder keeps that step from removing
        // it.
        var held = Path.Combine(machine.Root, "OblaLorAddins", "oblalor-word", "1.0.0", "in-use");
        File.WriteAllText(held, "");
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Uninstall));
        try
        {
            window.WaitFor("Picker");
            window.Press("_install");
            desktop.Until(() => window.Text("_status") == "OblaLor couldn’t be uninstalled", "the failure page", 90);
            Assert.Equal("Word add-in couldn't be removed: oblalor-word can't be removed: 1.0.0 is in use. Try again to carry on from there.", window.Text("_step"));
            // The desktop app's folder is already gone, so the run carried on past the failed
            // add-in step.
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "OblaLor")));
            Assert.Equal("Try again", window.Text("_install"));

            File.Delete(held);
            window.Press("_install");
            desktop.Until(() => window.Text("_status") == "OblaLor is uninstalled", "the uninstalled page", 90);
            // After the file is deleted, Try again resumes at the Word add-in step, as the log in
            // the temp folder records. It then removes the updater and add-in folders.
            Assert.Contains("Carrying on from Word add-in", File.ReadAllText(Path.Combine(Path.GetTempPath(), "OblaLor-uninstall.log")));
            Assert.False(Directory.Exists(machine.Updater));
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "OblaLorAddins")));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void ASetupThatFailsMidwayIsRolledBack()
    {
        using var machine = new Machine();
        // The layout makes the oblalor-desktop-doc-sync setup fail partway, so every step taken
        // before it has to be undone.
        machine.StandIn("layout", machine.Updater, "x64", "--failing", "oblalor-desktop-doc-sync");
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install));
        try
        {
            window.WaitFor("Picker");
            window.Press("_install");
            window.WaitFor("Failed", 90);
            Assert.Equal("OblaLor couldn’t be installed", window.Text("_status"));
            // Only these three entries remain after rollback, the add-ins folder is empty, and the
            // settings and the rollback journal are gone.
            Assert.Equal(["OblaLorAddins", "OblaLorUpdater", "WindowsInstaller"], Directory.GetFileSystemEntries(machine.Root).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(machine.Root, "OblaLorAddins")));
            Assert.False(File.Exists(Path.Combine(machine.Updater, "updater-settings.json")));
            Assert.False(File.Exists(Path.Combine(machine.Updater, "rollback.json")));
        }
        finally { window.Close(); }
    }

    [Theory]
    [InlineData("damaged", "This installer is damaged", "Download again")]
    [InlineData("space", "Not enough space to install OblaLor", "Try again")]
    [InlineData("arch", "Let’s get you a different version", "Download for this computer")]
    public void TheLocalChecksBlockersShowTheirPages(string blocker, string heading, string action)
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, blocker == "arch" ? "arm64" : "x64");
        var manifest = Path.Combine(machine.Updater, "targeted-msi-manifest.json");
        var original = File.ReadAllText(manifest);
        // Appending bytes changes the setup's hash, and the regex raises the space the manifest
        // asks for far past any free space.
        if (blocker == "damaged") File.AppendAllText(Path.Combine(machine.Updater, "setups", "oblalor-desktop-win-x64-Setup.exe"), "changed");
        if (blocker == "space") File.WriteAllText(manifest, System.Text.RegularExpressions.Regex.Replace(original, "\"installBytes\": \\d+", "\"installBytes\": 999999999999999"));
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install));
        try
        {
            window.WaitFor("Blocked");
            Assert.Equal(heading, window.Text("_status"));
            Assert.Equal(action, window.Text("_install"));
            // Only the space blocker is retried here: restoring the manifest and pressing Try
            // again brings back the picker.
            if (blocker != "space") return;
            File.WriteAllText(manifest, original);
            window.Press("_install");
            window.WaitFor("Picker");
        }
        finally { window.Close(); }
    }

    internal static void Xdotool(string args)
    {
        // Runs xdotool directly, without a shell, and waits for it to finish; its exit code is not
        // checked.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", args) { UseShellExecute = false });
        process.WaitForExit();
    }
}
