/*
 * End-to-end tests that start the program through the repository's start script, with a temporary
 * Machine as its data folder, and drive its window through the shared Desktop fixture. They cover
 * the window's first pages, the status command's JSON and text output, and the hand-off from a
 * downloaded setup to the installed copy.
 */
using System.Diagnostics;

namespace OblaLor.Setup.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another and gives them all the same Desktop
/// fixture instance.
/// </summary>
[Collection("Desktop")]
public class ProgramTests(Desktop desktop)
{
    /// The repository's root, from the test assembly's folder.
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

    /// Runs AlvoNia.exe with README's start command.
    internal static (int Code, string Output) Start(Machine machine, params string[] args) => StartWith(machine, [], args);

    /// <summary>
    /// Each argument is wrapped in quotes and joined with spaces. XDG_DATA_HOME points the program
    /// at the machine's folder, and extra variables are set after it, so they can override it.
    /// Output is read to the end before waiting for exit, so a full pipe can't stall the child.
    /// </summary>
    internal static (int Code, string Output) StartWith(Machine machine, Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Root, "stubs/windows/start"), string.Join(" ", args.Select(arg => $"\"{arg}\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = machine.Root;
        foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void TheWindowChecksTheComputerThenOffersThePicker()
    {
        using var machine = new Machine();
        // The window opens on the check page and moves on to the picker by itself.
        var window = Window.Open(desktop, () => new SetupForm(SetupMode.Install));
        try
        {
            Assert.Equal("Checking", window.Page);
            window.WaitFor("Picker");
            Assert.Equal("Install", window.Text("_install"));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void StatusPrintsWhatIsOnTheMachine()
    {
        using var machine = new Machine();
        Directory.CreateDirectory(Path.Combine(machine.Root, "OblaLor", "packages"));
        File.WriteAllText(Path.Combine(machine.Root, "OblaLor", "packages", "OblaLor-x64-2.1.0-full.nupkg"), "");
        File.WriteAllText(Path.Combine(machine.Root, "OblaLor", "sc-settings.json"), "{ \"channel\": \"beta\" }");
        // One installed product line: upgrade code, product code in braces, then version. That
        // version becomes the status's top-level "version".
        machine.Products = [$"{UninstallRun.UpgradeCode} {{0D3C2B1A-9F8E-4D7C-B6A5-E4F3D2C1B0A9}} 1.4.0"];

        var (code, json) = Start(machine, "status");
        Assert.Equal(0, code);
        using var status = System.Text.Json.JsonDocument.Parse(json);
        Assert.Equal("1.4.0", status.RootElement.GetProperty("version").GetString());
        var desktopApp = status.RootElement.GetProperty("apps").EnumerateArray().Single(app => app.GetProperty("app").GetString() == "oblalor-desktop");
        // The desktop app's version comes from its package name, and its channel from its
        // sc-settings.json.
        Assert.Equal("2.1.0", desktopApp.GetProperty("version").GetString());
        Assert.Equal("beta", desktopApp.GetProperty("channel").GetString());

        var (textCode, text) = Start(machine, "status", "--text");
        Assert.Equal(0, textCode);
        // With --text each app is one line, and an app with no version reads "not installed".
        Assert.Contains("OblaLor desktop app: 2.1.0 (beta)", text);
        Assert.Contains("Word add-in: not installed", text);
    }

    [Fact]
    public void TheDownloadedSetupHandsOffToTheInstalledCopy()
    {
        using var machine = new Machine();
        machine.StandIn("layout", machine.Updater, "x64");
        var setup = Task.Run(() => Start(machine));

        // /proc/<pid>/cmdline separates arguments with NUL bytes, so this matches a process whose
        // last arguments are the installed program's path and "go".
        var installed = $"{Path.Combine(machine.Updater, "AlvoNia.exe")}\0go\0";
        string? copy = null;
        // Processes can end or be unreadable while /proc is scanned, and such entries are skipped.
        desktop.Until(() => (copy = Directory.GetDirectories("/proc").FirstOrDefault(process =>
            { try { return File.ReadAllText(Path.Combine(process, "cmdline")).EndsWith(installed); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } })) is not null,
            "the installed copy started with go");
        // The installed copy is killed so it doesn't outlive the test. The setup must then exit
        // with 0 within 30 seconds.
        Process.GetProcessById(int.Parse(Path.GetFileName(copy!))).Kill();
        Assert.True(setup.Wait(30000), "The setup opened its own window");
        Assert.Equal(0, setup.Result.Code);
    }
}
