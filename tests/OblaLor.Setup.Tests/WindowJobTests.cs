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
            Assert.Equal("Installing", window.Page);
            window.WaitFor("Installed", 90);
            Assert.Equal("OblaLor is installed", window.Text("_status"));
            Assert.Equal(0, desktop.Do(() => window.Form.Result));

            window.Press("_getStarted");
            var started = Path.Combine(machine.Root, "OblaLor", "started.log");
            desktop.Until(() => File.Exists(started), "the desktop app to start");
            Assert.Contains("OblaLor.exe", File.ReadAllText(started));
            Assert.True(desktop.Do(() => window.Form.IsDisposed));
        }
        finally { window.Close(); }
    }
}
