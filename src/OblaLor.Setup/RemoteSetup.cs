/*
 * Downloads the updater's remote files into a temp folder unique to this session, keeps each one
 * only if its signature is trusted, then copies them into the updater folder and checks each copy
 * again against the manifest hash and the signature. It can also extract, verify and install the
 * slim MSI embedded in this assembly, and copy this setup's exe beside it. Place only copies what
 * Download recorded in _fetched. Undo relies on _placed and _installedMsi to know what this
 * session added. Dispose deletes the session folder and every placed payload except the updater
 * exe.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

// Downloads the updater's remote files, checks them and places them in the updater folder, and
// installs the slim MSI this setup carries when the machine needs it.
internal sealed class RemoteSetup : IDisposable
{
    private const string SlimMsi = "OblaLor.Setup.slim.msi";

    /// <summary>
    /// Matches only names shaped like _folder, which has 32 lowercase hex digits from Guid's "N"
    /// format. SweepStale therefore leaves alone any other temp folder that merely starts with
    /// "OblaLorSlim-".
    /// </summary>
    private static readonly Regex SessionName = new("^OblaLorSlim-[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Uses the system proxy with the user's default credentials. The timeout is infinite so large
    /// downloads are not cut off at HttpClient's default 100 seconds; the CancellationToken passed
    /// to each call is what stops them.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = true, UseDefaultCredentials = true, DefaultProxyCredentials = CredentialCache.DefaultCredentials }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Downloads _downloads;
    /// <summary>
    /// A new folder name for each instance, so concurrent or earlier sessions never share
    /// downloads.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"OblaLorSlim-{Guid.NewGuid():N}");
    /// <summary>
    /// Keyed by Wanted, so each wanted item holds one resolved file and its downloaded temp path.
    /// </summary>
    private readonly Dictionary<Wanted, (RemoteFile File, string Path)> _fetched = new();
    /// <summary>
    /// Destinations that Place copied into the updater folder; ClearPayloads and Undo delete from
    /// this list and remove entries as they go.
    /// </summary>
    private readonly List<string> _placed = [];
    /// <summary>
    /// Set only after InstallSlim returns a success code. It stops NeedsMsi from installing twice
    /// and tells Undo to remove the product.
    /// </summary>
    private bool _installedMsi;
    private readonly bool _refreshSetup;
    private readonly Verifier _verifier = new(new WinTrust(), Pins.ForThisBuild);

    public RemoteSetup(bool bootstrap, bool refreshSetup = false)
    {
        Bootstrap = bootstrap;
        _refreshSetup = refreshSetup;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlvoNia/{typeof(RemoteSetup).Assembly.GetName().Version}");
        _downloads = new Downloads(_http, SoftwareCentre.BaseUrl, Catalog.MachineArch());
    }

    public bool Bootstrap { get; }

    public static string Host => new Uri(SoftwareCentre.BaseUrl).Host;

    /// <summary>
    /// True when the process path is unknown or differs from the AlvoNia.exe copy that InstallSelf
    /// writes into the updater folder.
    /// </summary>
    public static bool IsBootstrap() =>
        Environment.ProcessPath is not { } path
        || !MachinePaths.Same(Path.Combine(Product.UpdaterDirectory, "AlvoNia.exe"), path);

    // The updater's config cab comes with the slim MSI, so a missing one means the MSI is needed.
    // A bootstrap also installs it when the machine has no registration of the product.
    private bool NeedsMsi(InstallRequest request)
    {
        // Once this session has installed the MSI, or for an uninstall request, no install is
        // needed.
        if (_installedMsi || RemoteInstall.IsUninstall(request))
        {
            return false;
        }

        if (!File.Exists(Path.Combine(Product.UpdaterDirectory, Machine.SidecarConfigCab)))
        {
            return true;
        }

        if (!Bootstrap)
        {
            return false;
        }

        try
        {
            // A bootstrap run with the config present still installs when Product.Related finds
            // nothing for this code.
            return Product.Related(UninstallRun.UpgradeCode).Count == 0;
        }
        // No Windows Installer service to ask, so the MSI is installed anyway.
        catch (COMException)
        {
            return true;
        }
    }

    private static bool Registered()
    {
        try
        {
            // Same query as NeedsMsi, used to decide whether an old entry must be removed first.
            return Product.Related(UninstallRun.UpgradeCode).Count > 0;
        }
        // No Windows Installer service to ask. The MSI can still install, and the question stays open.
        catch (COMException)
        {
            return false;
        }
    }

    public IReadOnlyList<Wanted> Wanted(InstallRequest request) =>
        RemoteInstall.Wanted(request, File.Exists(Path.Combine(request.UpdaterDirectory, "OblalorUpdater.exe")));

    /// <summary>
    /// True if any remote file is wanted or the MSI must be installed, even when the list is empty.
    /// </summary>
    public bool HasWork(InstallRequest request) => Wanted(request).Count > 0 || NeedsMsi(request);

    public async Task<IReadOnlyList<RemoteFile>> Resolve(IReadOnlyList<Wanted> wanted, CancellationToken cancel)
    {
        var files = new List<RemoteFile>();
        // Resolved one at a time in the given order, and the first failure ends the whole call.
        foreach (var item in wanted)
        {
            files.Add(await _downloads.Resolve(item, cancel));
        }

        return files;
    }

    public async Task Download(IReadOnlyList<RemoteFile> files, Action<string> log, Action<RemoteFile, long, long> progress, CancellationToken cancel)
    {
        // Earlier sessions' folders are swept before this session's folder is created, so the
        // sweep never sees it empty and half-made.
        SweepStale();
        Directory.CreateDirectory(_folder);
        // Progress is cumulative over all files. Example: with sizes 10 and 30 MB, the total is
        // 40, and 5 MB into the second file it reports 15 of 40.
        var total = files.Sum(file => file.Size);
        long before = 0;
        foreach (var listed in files)
        {
            // A per-iteration copy, because the retry below reassigns it and the progress lambda
            // should then report the re-resolved file. done freezes the bytes completed before
            // this file.
            var file = listed;
            var done = before;
            log($"Downloading {file.Wanted.Display} {file.Version} ({file.FileName}) from {file.Wanted.Channel}");
            string path;
            try
            {
                // Math.Min keeps one file's reported bytes within its listed size, so the running
                // figure never spills into the next file's share.
                path = await _downloads.Fetch(file, _folder, bytes => progress(file, done + Math.Min(bytes, listed.Size), total), cancel);
            }
            // A rebuild leaves the release it names without this file, and only this file, so the
            // rest of the install is still good.
            catch (DownloadException gone) when (gone.Problem == DownloadProblem.Gone)
            {
                log($"{gone.Message}. Looking it up again");
                // The file is resolved and fetched again only once, and a second failure
                // propagates.
                file = await _downloads.Resolve(file.Wanted, cancel);
                path = await _downloads.Fetch(file, _folder, bytes => progress(file, done + Math.Min(bytes, listed.Size), total), cancel);
            }

            // A download is only kept when its signature is trusted.
            var verdict = _verifier.Problem(path);
            if (verdict is not null)
            {
                File.Delete(path);
                throw new DownloadException(file.Wanted, DownloadProblem.Untrusted, verdict);
            }

            _fetched[file.Wanted] = (file, path);
            // Advances by the listed size, not the re-resolved one, so progress still ends exactly
            // at the total computed above.
            before += listed.Size;
            progress(file, before, total);
        }
    }

    // A second check of a file once it is placed, against the manifest's hash and its signature.
    private void Recheck(RemoteFile file, string path)
    {
        if (Downloads.Sha256(path) != file.Sha256)
        {
            throw new DownloadException(file.Wanted, DownloadProblem.Damaged, $"{Path.GetFileName(path)} changed after it was downloaded");
        }

        if (_verifier.Problem(path) is { } verdict)
        {
            throw new DownloadException(file.Wanted, DownloadProblem.Untrusted, verdict);
        }
    }

    public void InstallMsi(InstallRequest request, Action<string> log)
    {
        // No MSI is needed, so the run may at most refresh the installed copy of this setup.
        if (!NeedsMsi(request))
        {
            RefreshSetup(request, log);
            return;
        }

        // A missing config while the product is still registered means the old entry has to go
        // before the MSI installs again.
        if (!File.Exists(Path.Combine(Product.UpdaterDirectory, Machine.SidecarConfigCab)) && Registered())
        {
            log("The OblaLor updater's config is missing, so the old OblaLor for Windows entry is removed first");
            var removed = Product.Remove(log);
            // Any nonzero code from the removal stops the run before the MSI is installed over the
            // old entry.
            if (removed != 0)
            {
                throw new InvalidOperationException($"OblaLor for Windows wasn't removed: {Msiexec.Describe(removed)}");
            }
        }

        var msi = UnpackMsi();
        var msiLog = Path.Combine(Product.UpdaterDirectory, "logs", "slim-msi.log");
        Directory.CreateDirectory(Path.GetDirectoryName(msiLog)!);
        log("Installing OblaLor for Windows");
        var code = Product.InstallSlim(msi, msiLog, log);
        // 0, 1641 and 3010 are Windows Installer's success codes, the last two meaning a restart
        // was started or is required. Any other code throws before _installedMsi is set, so Undo
        // won't remove anything.
        if (code is not (0 or 1641 or 3010))
        {
            throw new InvalidOperationException($"OblaLor for Windows didn't install: {Msiexec.Describe(code)}. msiexec's log is {msiLog}");
        }

        _installedMsi = true;
        // If this copy throws, _installedMsi is already true, so a following Undo still removes
        // the product.
        InstallSelf(log);
        log("OblaLor for Windows is installed");
    }

    // When asked to, a run that installs no MSI still puts this setup in place of the installed one.
    private void RefreshSetup(InstallRequest request, Action<string> log)
    {
        // Only when requested, only if this run installed no MSI, and never for an uninstall.
        if (!_refreshSetup || _installedMsi || RemoteInstall.IsUninstall(request))
        {
            return;
        }

        try
        {
            InstallSelf(log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Couldn't replace the installed setup with this one: {ex.Message}");
        }
    }

    // A copy of this setup in the updater folder, which is where IsBootstrap looks for it.
    private void InstallSelf(Action<string> log)
    {
        var from = Environment.ProcessPath ?? throw new InvalidOperationException("This setup can't find its own exe to copy");
        // A null from MachinePaths.ToDelete refuses the target and aborts the copy.
        var to = MachinePaths.ToDelete(Path.Combine(Product.UpdaterDirectory, "AlvoNia.exe"))
            ?? throw new InvalidOperationException("Refusing to copy this setup into the updater folder");
        // Running from the installed copy already, there is nothing to copy.
        if (MachinePaths.Same(from, to))
        {
            return;
        }

        Directory.CreateDirectory(Product.UpdaterDirectory);
        File.Copy(from, to, true);
        log("Copied this setup into the OblaLor updater folder");
    }

    private string UnpackMsi()
    {
        using var source = typeof(RemoteSetup).Assembly.GetManifestResourceStream(SlimMsi)
            ?? throw new InvalidOperationException("This setup doesn't carry the slim MSI, so it can't install OblaLor for Windows");
        Directory.CreateDirectory(_folder);
        // Extracted into the session folder, which Dispose deletes along with the MSI.
        var msi = Path.Combine(_folder, $"{SoftwareCentre.Slim}.msi");
        using (var target = File.Create(msi))
        {
            source.CopyTo(target);
        }

        // The embedded MSI is verified just like downloads, and is deleted if its signature is not
        // trusted.
        var verdict = _verifier.Problem(msi);
        if (verdict is not null)
        {
            File.Delete(msi);
            throw new InvalidOperationException($"The slim MSI this setup carries isn't trusted: {verdict}");
        }

        return msi;
    }

    public void Place(string arch, Action<string> log)
    {
        foreach (var (file, path) in _fetched.Values)
        {
            // A null from MachinePaths.ToPlace refuses the destination and ends Place.
            var where = MachinePaths.ToPlace(file.Wanted.Destination(Product.UpdaterDirectory, arch))
                ?? throw new InvalidOperationException($"Refusing to copy {file.FileName} into the updater folder");
            Directory.CreateDirectory(Path.GetDirectoryName(where)!);
            File.Copy(path, where, true);
            // Recorded before the recheck, so a copy that fails it is still tracked and removed by
            // ClearPayloads or Undo.
            _placed.Add(where);
            Recheck(file, where);
        }

        log("Copied the downloads into the OblaLor updater folder");
    }

    public void ClearPayloads(Action<string> log)
    {
        // Everything placed, except the updater itself.
        foreach (var path in _placed.Where(path => Path.GetFileName(path) != "OblalorUpdater.exe").ToList())
        {
            TryDelete(path, log);
            _placed.Remove(path);
        }

        // The updater's work folders, removed only when they are empty.
        foreach (var dir in new[] { "setups", "cache" })
        {
            var folder = MachinePaths.ToClear(Path.Combine(Product.UpdaterDirectory, dir));
            // A null from ToClear, a missing folder or one with any entry in it is left in place.
            if (folder is not null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                try
                {
                    Directory.Delete(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log($"Couldn't remove {folder}: {ex.Message}");
                }
            }
        }
    }

    // Takes back what this setup did: the payloads always, and the slim MSI with the files placed
    // beside it only when this setup installed it.
    public void Undo(Action<string> log)
    {
        ClearPayloads(log);
        if (!_installedMsi)
        {
            return;
        }

        log("Removing OblaLor for Windows, which this setup installed");
        var code = Product.Remove(log);
        log(code == 0 ? "OblaLor for Windows was removed" : $"OblaLor for Windows wasn't removed: {Msiexec.Describe(code)}");
        // What ClearPayloads kept, such as the updater exe, is now deleted too. Each entry leaves
        // _placed even if its deletion failed.
        foreach (var path in _placed.ToList())
        {
            if (MachinePaths.ToDelete(path) is { } deletable)
            {
                TryDelete(deletable, log);
            }

            _placed.Remove(path);
        }

        // The copy of this setup in the updater folder goes too.
        if (MachinePaths.ToDelete(Path.Combine(Product.UpdaterDirectory, "AlvoNia.exe")) is { } setup)
        {
            TryDelete(setup, log);
        }

        // Stays true when the removal failed, so a later Undo, or the NeedsMsi check, treats the
        // product as installed by this session.
        _installedMsi = code != 0;
    }

    private static void TryDelete(string path, Action<string> log)
    {
        try
        {
            // File.Delete does nothing when the file doesn't exist, so only lock and permission
            // errors reach the catch.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Couldn't delete {path}: {ex.Message}");
        }
    }

    // Folders that earlier sessions left in temp are removed; one still in use stays for a later run.
    private void SweepStale()
    {
        foreach (var dir in Directory.EnumerateDirectories(Path.GetTempPath(), "OblaLorSlim-*"))
        {
            // This session's own folder is never swept.
            if (SessionName.IsMatch(Path.GetFileName(dir)) && !MachinePaths.Same(dir, _folder))
            {
                DeleteFolder(dir);
            }
        }
    }

    private static void DeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                // Recursive, because a session folder holds downloads and the extracted MSI.
                Directory.Delete(folder, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still in use, and a later run sweeps it.
        }
    }

    public void Dispose()
    {
        // Logging is dropped here, and the updater exe and the MSI install are kept, as in
        // ClearPayloads.
        ClearPayloads(_ => { });
        DeleteFolder(_folder);

        _http.Dispose();
    }
}
