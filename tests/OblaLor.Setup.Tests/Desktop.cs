using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLor.Setup.Tests;

/// One UI thread for the whole run, with the program's fonts loaded once, on Xvfb when there is no display.
public sealed class Desktop : IDisposable
{
    private Control _marshal;
    private Exception _failure;

    public Desktop()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            var number = 50 + Process.GetCurrentProcess().Id % 200;
            Process.Start(new ProcessStartInfo("Xvfb", $":{number} -screen 0 1280x1024x24 -terminate") { UseShellExecute = false, RedirectStandardError = true });
            for (var wait = 0; wait < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); wait++) Thread.Sleep(100);
            Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
        }
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.ThreadException += (_, e) => _failure = e.Exception;
            AppFonts.Load(Resource("OblaLor.Setup.Satoshi-Medium.ttf"), Resource("OblaLor.Setup.Satoshi-Bold.ttf"));
            _marshal = new Control();
            _ = _marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    public static byte[] Resource(string name)
    {
        using var stream = typeof(SetupForm).Assembly.GetManifestResourceStream(name)!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// Runs the work on the window's thread (Mono's Invoke doesn't run it in place when already there).
    public T Do<T>(Func<T> work) => _marshal.InvokeRequired ? (T)_marshal.Invoke(work) : work();
    public void Do(Action work) => Do(() => { work(); return 0; });

    /// Waits, letting the window work, until the condition holds.
    public void Until(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (_failure is { } failure) throw new InvalidOperationException("The window failed", failure);
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Xvfb ends with its last client, this process.
        _marshal.BeginInvoke(Application.ExitThread);
    }
}

[CollectionDefinition("Desktop")]
public sealed class DesktopCollection : ICollectionFixture<Desktop>;

/// A window of the program's and the private parts a test reads and presses.
internal sealed class Window(Desktop desktop, SetupForm form)
{
    public SetupForm Form => form;

    public static Window Open(Desktop desktop, Func<SetupForm> create) =>
        new(desktop, desktop.Do(() => { var form = create(); form.Show(); return form; }));

    /// A private field of the window, read on its thread.
    public T Field<T>(string name) => desktop.Do(() => Get<T>(name));

    private T Get<T>(string name) => (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    public string Page => desktop.Do(() => Get<object>("_page").ToString());

    public string Text(string control) => desktop.Do(() => Get<Control>(control).Text);

    public bool Visible(string control) => desktop.Do(() => Get<Control>(control).Visible);

    public void WaitFor(string page, int seconds = 30) => desktop.Until(() => Page == page, $"the {page} page, not {Page}", seconds);

    public void Press(string button) => desktop.Do(() => Get<Button>(button).PerformClick());

    public void Close() => desktop.Do(() => { if (!form.IsDisposed) form.Close(); });
}

/// A LocalApplicationData of its own for one test, which the programs it starts share, and what
/// those programs leave in the registry and running taken away afterwards.
public sealed class Machine : IDisposable
{
    static readonly string[] Running = ["OblaLor", "OblaLorDocumentSync", "OblaLorDocLauncher", "OblalorUpdater", "WINWORD"];

    public readonly string Root = Path.Combine(Path.GetTempPath(), "oblalor-test-" + Guid.NewGuid().ToString("N"));

    public Machine()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public string Updater => Path.Combine(Root, "OblaLorUpdater");

    /// Windows Installer's products as its stand-ins keep them: upgrade code, product code, version.
    public string[] Products
    {
        get => File.Exists(ProductsFile) ? File.ReadAllLines(ProductsFile) : [];
        set { Directory.CreateDirectory(Path.GetDirectoryName(ProductsFile)!); File.WriteAllLines(ProductsFile, value); }
    }

    string ProductsFile => Path.Combine(Root, "WindowsInstaller", "products.txt");

    /// Runs the stand-ins' exe: `layout` and `msi` make what the targeted MSI holds.
    public void StandIn(params string[] args)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(ProgramTests.Root, "stubs/out/bin/standin.exe")}\" {string.Join(" ", args)}") { UseShellExecute = false };
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// Publishes a layout's files and its MSI in a folder for the Software Centre stand-in.
    public string Centre(params string[] versions)
    {
        var folder = Path.Combine(Root, "centre");
        StandIn(["centre", folder, "x64", .. versions]);
        return folder;
    }

    public void Dispose()
    {
        foreach (var process in Running.SelectMany(Process.GetProcessesByName))
            using (process) process.Kill();
        using (var classes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID", true))
            foreach (var clsid in new[] { LegacyAddIns.WordClsid, LegacyAddIns.OutlookClsid }) classes?.DeleteSubKeyTree(clsid, false);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(MachinePaths.UninstallKeys, false);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// The Software Centre stand-in, answering on apps.json's address from a folder of files.
public sealed class Centre : IDisposable
{
    private readonly Process _server;

    public Centre(string folder)
    {
        _server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(ProgramTests.Root, "stubs/out/bin/softwarecentre.exe")}\" \"{folder}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        _server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
    }
}
