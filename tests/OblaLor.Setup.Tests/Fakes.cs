namespace OblaLor.Setup.Tests;

/// Files in memory, programs answered from a table, and every call written down.
internal sealed class FakeHost : IInstallerHost
{
    public readonly Dictionary<string, string> Files = new();
    public readonly HashSet<string> Folders = new();
    /// <summary>
    /// Entries hold only the file name of a path, plus any arguments, so expected call lists don't
    /// depend on the test folders.
    /// </summary>
    public readonly List<string> Calls = new();
    public readonly List<string> Logged = new();
    /// <summary>
    /// Keyed by "file-name arguments" for Run and by "product" for RemoveProduct. Anything not
    /// listed exits with 0.
    /// </summary>
    public readonly Dictionary<string, int> Exits = new();
    public readonly List<string> Problems = new();
    public readonly List<string> CodeBases = new();
    /// <summary>
    /// Stays null until ScheduleCleanup is called, so a test can tell "never scheduled" apart from
    /// "scheduled with false".
    /// </summary>
    public bool? Cleanup;
    public Action<int, int> OnProgress = (_, _) => { };

    public void Log(string message) => Logged.Add(message);
    public void Write(string path, string text) { Calls.Add($"write {Path.GetFileName(path)}"); Files[path] = text; }
    public int Run(string file, string arguments)
    {
        Calls.Add($"run {Path.GetFileName(file)} {arguments}");
        return Exits.TryGetValue($"{Path.GetFileName(file)} {arguments}", out var code) ? code : 0;
    }
    public void Start(string file) => Calls.Add($"start {Path.GetFileName(file)}");
    public void Progress(int completed, int total) { Calls.Add($"progress {completed}/{total}"); OnProgress(completed, total); }
    public IReadOnlyList<string> UpdaterProblems(string updaterDirectory) => Problems;
    public int RemoveProduct() { Calls.Add("remove product"); return Exits.TryGetValue("product", out var code) ? code : 0; }
    public void RemoveFolder(string path)
    {
        Calls.Add($"remove {Path.GetFileName(path)}");
        // Removes the folder and everything below it. The separator in the prefix keeps a sibling
        // such as "OblaLor2" from matching "OblaLor".
        Folders.RemoveWhere(folder => folder == path || folder.StartsWith(path + Path.DirectorySeparatorChar));
    }
    public void DropUpdaterExtras(string updaterDirectory) => Calls.Add("drop extras");
    public IReadOnlyList<string> RelatedProducts(string upgradeCode) => [];
    public int UninstallMsi(string productCode) => 0;
    public bool HideUninstallEntry(string key) => false;
    /// <summary>
    /// A missing file reads as an empty string, not an error.
    /// </summary>
    public string Read(string path) => Files.TryGetValue(path, out var text) ? text : "";
    public void Delete(string path) { Calls.Add($"delete {Path.GetFileName(path)}"); Files.Remove(path); }
    public bool Exists(string path) => Files.ContainsKey(path) || Folders.Contains(path);
    public void ScheduleCleanup(bool needed) => Cleanup = needed;
    /// <summary>
    /// Only ids listed in CodeBases appear registered, all at the same location; any other id gives
    /// null.
    /// </summary>
    public string AddInCodeBase(string clsid) => CodeBases.Contains(clsid) ? @"file:///C:/OblaLorAddins/x.dll" : null;
    public void ForgetInstalledApp(string app) => Calls.Add($"forget {app}");
}

/// A machine for the preflight checks: which files are there and their hashes, the free space and the lock.
internal sealed class FakePreflight : IPreflightHost
{
    public readonly Dictionary<string, string> Files = new();
    /// <summary>
    /// One tebibyte (2^40 bytes) by default, so disk-space checks pass unless a test lowers it.
    /// </summary>
    public long Free = 1L << 40;
    public bool Lock = true;
    public bool FileExists(string path) => Files.ContainsKey(path);
    /// <summary>
    /// Files maps a path to its hash, so asking for an absent path throws KeyNotFoundException.
    /// </summary>
    public string Sha256(string path) => Files[path];
    public long FreeBytes(string folder) => Free;
    public bool ClaimSetupLock() => Lock;
    public void RemoveThisInstaller() { }
}

/// Answers requests in turn from a list, writing down each request.
internal sealed class FakeServer(params Func<HttpRequestMessage, HttpResponseMessage>[] answers) : HttpMessageHandler
{
    public readonly List<HttpRequestMessage> Requests = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests.Add(request);
        // Request n gets answer n; once the list runs out, the last answer repeats. For example,
        // with two answers the third request gets the second. With no answers the index is -1 and
        // sending throws.
        var answer = answers[Math.Min(Requests.Count, answers.Length) - 1](request);
        // Links the response back to its request, as a real handler does.
        answer.RequestMessage = request;
        return Task.FromResult(answer);
    }
}
