/*
 * Looks up the current release of an app for this machine's architecture and channel, then
 * downloads its file with resuming and retries, and accepts it only when its SHA-256 matches the
 * answer. Resolve turns a Wanted into a RemoteFile through Read, which validates every field of
 * the JSON before any of it can name a file. Fetch takes that RemoteFile, writes into a name.part
 * file beside the target and moves it into place once the hash matches. Both share one retry
 * shape: up to Attempts tries, a Pause before each retry that honours Retry-After, and Transient
 * deciding which statuses are worth repeating. The pause and stall fields are injected so tests
 * run without real waiting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaLor.Setup.Core;

/// <summary>
/// Everything between asking Software Centre what is current and a file that matches its
/// checksum on this PC.
/// </summary>
public sealed class Downloads
{
    /// <summary>
    /// Tries per call, so there are at most four pauses; with Pause's doubling these are about 2,
    /// 4, 8 and 16 seconds plus up to a second each, unless Retry-After asks for longer.
    /// </summary>
    public const int Attempts = 5;

    /// <summary>
    /// Upper bound on any single wait, whatever Retry-After asks for: a server asking for 120
    /// seconds gets 30.
    /// </summary>
    private static readonly TimeSpan MaxPause = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Short, because a release is one ten-line answer: a fifty-kilobyte download that
    /// runs past this has not slowed down, it has stopped.
    /// </summary>
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// App ids are letters, digits and hyphens that do not begin with a hyphen or run
    /// longer than 64 characters. Setup holds both in its own files, so text field must
    /// be kept to this shape before one is built into an address.
    /// </summary>
    private static readonly Regex AppId =
        new(@"^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A version is dotted digits, with an extra part setup adds when a release builder
    /// must version the same payload more than once.
    /// </summary>
    private static readonly Regex VersionText =
        new(@"^\d+(\.\d+){1,3}(-\d+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A file name cannot contain a folder, by contract, so it is a run of ordinary
    /// characters and nothing that walks up or names a drive.
    /// </summary>
    private static readonly Regex FileText =
        new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant);

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>Which build of setup this is: "x64" or "arm64".</summary>
    private readonly string _arch;

    /// <summary>
    /// How long to wait before trying again. Read from a field rather than passed as a
    /// method so a test can set it aside and run its retries immediately.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;

    /// <summary>
    /// How long our own side may go with nothing arriving while a file downloads, which
    /// is what turns "the server died" into "this attempt is over". A field for the same
    /// reason as <see cref="_pause"/>: a test must not wait half a minute to find out.
    /// Progress is each read returning, so any link still moving resets it.
    /// </summary>
    private readonly TimeSpan _stall;

    /// <summary>
    /// Leaving pause or stall null gives real Task.Delay waits and a 30-second stall limit.
    /// </summary>
    public Downloads(HttpClient http, string baseUrl, string arch,
        Func<TimeSpan, CancellationToken, Task>? pause = null, TimeSpan? stall = null)
    {
        // The architecture goes straight into every request path, so anything but these two
        // strings fails here rather than as a 404 later.
        if (arch is not "x64" and not "arm64")
        {
            throw new ArgumentException($"Unknown arch {arch}");
        }

        _http = http;
        _baseUrl = baseUrl.TrimEnd('/');
        _arch = arch;
        _pause = pause ?? Task.Delay;
        _stall = stall ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Which file is current for this app and channel, and how large it is.
    ///
    /// One small request, so progress had little to measure and the size did not exist
    /// until the answer arrived. It runs through the retry loop below because that loop
    /// is the only part of this class that knows which answers are worth asking again.
    /// </summary>
    public async Task<RemoteFile> Resolve(Wanted wanted, CancellationToken cancel)
    {
        // Checked before the address is built, because both values are pasted into the path
        // unescaped; a bad id or unknown channel is a caller error and is never retried.
        if (!AppId.IsMatch(wanted.App) || !Channels.Known(wanted.Channel))
        {
            throw new ArgumentException($"Can't look up {wanted.App} on {wanted.Channel}");
        }

        // For app "notes" on x64 and channel "stable" this is
        // {base}/v1/apps/notes/windows/x64/stable/update.
        string url = $"{_baseUrl}/v1/apps/{wanted.App}/windows/{_arch}/{wanted.Channel}/update";
        // Holds the most recent reason an attempt failed, so the final Offline error explains the
        // last failure rather than the first.
        string? last = null;
        TimeSpan? retryAfter = null;

        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            if (attempt > 1)
            {
                // attempt - 1 is the retry number, so the first retry waits about 2 seconds;
                // cancel interrupts the wait, and that cancellation sits outside the try and
                // escapes to the caller.
                await _pause(Pause(attempt - 1, retryAfter), cancel);
            }

            // A server's requested wait applies to one pause only, so it is cleared before every
            // new attempt.
            retryAfter = null;
            try
            {
                // A per-attempt token: the caller's cancel still flows in, and ApiTimeout is added
                // on top, covering both the headers and the body read below.
                using var within = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                within.CancelAfter(ApiTimeout);
                using var response = await _http.GetAsync(url, within.Token);

                // 404 means the service knows no release for this channel; that is a definite
                // answer, so it ends the lookup instead of being retried.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new DownloadException(wanted, DownloadProblem.NoRelease,
                        $"{wanted.Display} has no {wanted.Channel} release");
                }

                // Non-transient failures such as 400 or 401 break out and end in the Offline error
                // with this status in its text; transient ones record any Retry-After and go round
                // again.
                if (!response.IsSuccessStatusCode)
                {
                    last = $"Software Centre answered {(int)response.StatusCode} for {url}";
                    if (!Transient(response.StatusCode))
                    {
                        break;
                    }

                    retryAfter = RetryAfter(response);
                    continue;
                }

                string json = await response.Content.ReadAsStringAsync(within.Token);
                // The body is read under the same deadline; Read throws DownloadException for
                // unusable content, and JsonException for text that isn't JSON, which the catch
                // below turns into Offline.
                return Read(wanted, json);
            }
            catch (JsonException ex)
            {
                // A malformed answer ends the lookup at once rather than using up the remaining
                // attempts.
                throw new DownloadException(wanted, DownloadProblem.Offline,
                    $"Software Centre's answer for {wanted.Display} from {url} isn't JSON: {ex.Message}", ex);
            }
            catch (HttpRequestException ex)
            {
                // The network dropped, or DNS did not answer. Do not wait for the whole
                // window to prove it.
                last = ex.Message;
                continue;
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // Only the link's own deadline lands here: the caller's CancellationToken
                // being cancelled means the Cancel button was used, and that has to escape as
                // a cancellation rather than read as the network giving out.
                last = "Software Centre didn't answer in time";
            }
        }

        // Reached when every attempt failed or a non-transient status broke out; last says which.
        throw new DownloadException(wanted, DownloadProblem.Offline,
            $"Couldn't look up {wanted.Display}: {last}");
    }

    /// <summary>
    /// Downloads <paramref name="file"/> into <paramref name="folder"/> and leaves it there
    /// under its own name with <paramref name="progress"/> told how much has arrived.
    ///
    /// Resumes: what is already there is carried on from, so a dropped link costs the amount
    /// still missing and not the whole file. Confirmed by <see cref="Sha256"/>
    /// against the checksum the latest answer gave, which is what makes it safe to find a
    /// file this run never wrote: a folder that once belonged to something else still cannot
    /// pass for the right file. A mismatch is retried once from nothing, then reported.
    /// </summary>
    public async Task<string> Fetch(RemoteFile file, string folder,
        Action<long> progress, CancellationToken cancel)
    {
        Wanted wanted = file.Wanted;

        // These reach this method from a manifest this program fetched itself, so checking
        // them here is the same test setup's own parser applies to its files, and one that
        // replaces a payload another process is running is not one to leave to a string
        // built by hand.
        if (!FileText.IsMatch(file.FileName) || !VersionText.IsMatch(file.Version) ||
            !AppId.IsMatch(wanted.App) || !Channels.Known(wanted.Channel))
        {
            throw new ArgumentException($"Can't download {file.FileName}");
        }

        // The download is written beside the final name as name.part and renamed only after its
        // hash matches, so path never holds a partial or unverified file written by this method.
        string path = Path.Combine(folder, file.FileName);
        string part = path + ".part";

        // Done twice when it was not already here, but checking first goes the other way:
        // carrying on from a file that someone's download path merely looks like would have
        // been hashed again anyway, and a file this check accepts no longer needs one.
        if (File.Exists(path) && Sha256(path) == file.Sha256)
        {
            // A file already present with the right hash counts as fully downloaded: progress
            // jumps straight to the full size and nothing is requested.
            progress(file.Size);
            return path;
        }

        string url = $"{_baseUrl}/v1/apps/{wanted.App}/windows/{_arch}/{wanted.Channel}/versions/{file.Version}/files/{file.FileName}";
        // Counts checksum failures across attempts: the first discards the .part and tries again,
        // and the second is final.
        int damaged = 0;
        string? last = null;
        TimeSpan? retryAfter = null;

        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            if (attempt > 1)
            {
                await _pause(Pause(attempt - 1, retryAfter), cancel);
            }

            retryAfter = null;
            try
            {
                // Trusted rather than measured: a file left off because its size did not add
                // up would never be finished on any machine. The checksum below is what this
                // file is actually judged on.
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part longer than the expected size cannot be a prefix of this file, so it is
                // discarded and the download starts from byte 0.
                if (have > file.Size)
                {
                    File.Delete(part);
                    have = 0;
                }

                // When the .part already holds exactly Size bytes no request is sent, and it goes
                // straight to the hash check.
                if (have < file.Size)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // Only a non-empty .part asks for a range; with 3,000,000 bytes present this
                    // sends Range: bytes=3000000-.
                    if (have > 0)
                    {
                        // Open-ended on purpose: this file was not fetched here and its
                        // checksum was not computed here, so the Content-Range the server
                        // gives back is the thing to check, not something this write assumes.
                        request.Headers.Range = new RangeHeaderValue(have, null);
                    }

                    // Send bounds only the wait for headers; the body streams afterwards under
                    // Copy's stall timer.
                    using var response = await Send(request, cancel);

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // 404 here means this exact version's file has been withdrawn, which
                        // retrying cannot change.
                        throw new DownloadException(wanted, DownloadProblem.Gone,
                            $"{wanted.Display} {file.Version} is no longer on Software Centre");
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        last = $"Software Centre answered {(int)response.StatusCode}";
                        if (!Transient(response.StatusCode))
                        {
                            break;
                        }

                        retryAfter = RetryAfter(response);
                        continue;
                    }

                    // Anything but a 206 carries the whole file, and must not be added
                    // onto what is already here.
                    bool resuming = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    // Example: with 3,000,000 bytes present, a 200 reply means the range was
                    // ignored, so have drops to 0 and FileMode.Create truncates the .part; a 206
                    // keeps 3,000,000 and appends.
                    have = resuming ? have : 0;
                    // Reports the starting point, so the progress bar steps back when a resume was
                    // refused.
                    progress(have);

                    // FileShare.None keeps other processes from opening the .part while it grows.
                    using var output = new FileStream(part,
                        resuming ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None);
                    using var input = await response.Content.ReadAsStreamAsync(cancel);
                    // Copy returns the total byte count, including what was already in the .part.
                    have = await Copy(input, output, have, file.Size, progress, cancel);

                    // A body that ends short of Size is not hashed; the next attempt resumes from
                    // what was written.
                    if (have < file.Size)
                    {
                        last = "the download ended early";
                        continue;
                    }
                }

                // Runs after a fresh download and also when the .part was already complete; both
                // digests are base64 strings and are compared exactly.
                if (Sha256(part) != file.Sha256)
                {
                    // Deleted before any retry, so the next attempt starts from nothing instead of
                    // resuming the damaged bytes.
                    File.Delete(part);

                    // Try once more from nothing, in case what was carried on from was
                    // the damage and not another file's download path.
                    if (++damaged < 2)
                    {
                        last = "the download didn't match Software Centre's checksum";
                        continue;
                    }

                    // The second mismatch is final even when attempts remain.
                    throw new DownloadException(wanted, DownloadProblem.Damaged,
                        $"{wanted.Display} didn't match Software Centre's checksum");
                }

                // overwrite replaces an older file of the same name, one that failed the hash
                // check at the start.
                File.Move(part, path, overwrite: true);
                return path;
            }
            catch (HttpRequestException ex)
            {
                // Network failures keep the .part, so the next attempt resumes from it.
                last = ex.Message;
            }
            catch (IOException ex)
            {
                // Covers disk errors and Copy's oversize check; either way the attempt is spent,
                // and the next one measures the .part again.
                last = ex.Message;
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The stall timer or the header deadline fired; a Cancel from the caller skips
                // this filter and escapes.
                last = "the download stalled";
            }
        }

        throw new DownloadException(wanted, DownloadProblem.Offline,
            $"Couldn't download {wanted.Display}: {last}");
    }

    /// <summary>
    /// The same number Software Centre gives for a file, so a file this content has no
    /// answer, or a stale one, simply does not match it and is fetched again.
    /// </summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes the whole file in one pass and returns the 32-byte digest as base64, 44
        // characters, the same form Read requires of the answer, so the two compare as plain
        // strings.
        return Convert.ToBase64String(SHA256.HashData(stream));
    }

    /// <summary>
    /// Builds <see cref="RemoteFile"/> from an answer setup did not write itself, so every
    /// part of it is checked before it can name the file that gets created and run.
    /// </summary>
    internal static RemoteFile Read(Wanted wanted, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Parse failures surface to the caller as JsonException.
        JsonElement root = document.RootElement;

        // Read before the file object so the no-file error can name the version; a missing or
        // non-string version is null here and reported below.
        string? version = Text(root, "version");

        // An absent or non-object file entry means the release has nothing to download, which is
        // reported as NoRelease rather than as a malformed answer.
        if (!root.TryGetProperty("file", out JsonElement file) || file.ValueKind != JsonValueKind.Object)
        {
            throw new DownloadException(wanted, DownloadProblem.NoRelease,
                $"{wanted.Display} {version} has no file to download");
        }

        string? name = Text(file, "filename");
        string? role = Text(file, "role");
        string? hash = Text(file, "sha256");

        // A missing size becomes -1, so it is reported as missing rather than as zero.
        long size = file.TryGetProperty("size", out JsonElement number) && number.TryGetInt64(out long bytes)
            ? bytes
            : -1;

        // All field problems are gathered before throwing, so a single error names every bad
        // field, for example both a bad version and a missing checksum.
        var problems = new List<string>();
        if (version is null || !VersionText.IsMatch(version))
        {
            problems.Add($"version '{version}' isn't one setup understands");
        }

        // .part is the name this file is written under while it is still arriving, so a
        // file answering to it could be mistaken for a part of something else.
        if (name is null || !FileText.IsMatch(name) ||
            name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add($"file name '{name}' isn't allowed");
        }

        if (hash is null || !IsSha256(hash))
        {
            problems.Add("the checksum isn't a base64 SHA-256");
        }

        // Zero is refused along with missing, so every accepted file has at least one byte to
        // fetch.
        if (size <= 0)
        {
            problems.Add($"the size '{(size < 0 ? "missing" : size.ToString())}' isn't usable");
        }

        if (problems.Count > 0)
        {
            throw new DownloadException(wanted, DownloadProblem.Offline,
                $"Software Centre's answer for {wanted.Display} can't be used: {string.Join("; ", problems)}");
        }

        // The answer is about one channel and should be about one file, but a dev machine
        // configures both, and the stored-files build serves every file for every channel.
        // Taking the wrong one would install a build that changes nothing.
        if (role != wanted.Role)
        {
            // Checked only once every field is valid, so a malformed answer reports as unusable
            // rather than as the wrong role.
            throw new DownloadException(wanted, DownloadProblem.NoRelease,
                $"{wanted.Display} {version} has no {wanted.Role} file");
        }

        // The null-forgiving operators rest on the checks above: reaching here means version, name
        // and hash were all non-null.
        return new RemoteFile(wanted, version!, name!, hash!, size);
    }

    /// <summary>
    /// Whether retrying could succeed. Client errors that mean "this will never work as
    /// asked" (unknown app, no releases, access refused) are left out so a mistyped command fails at
    /// once, while "gone" (410) stays: the update ends the release on Software Centre's
    /// side and a newer one is already sitting next to it.
    /// </summary>
    internal static bool Transient(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.Gone or (HttpStatusCode)429
        || (int)status >= 500;

    internal static TimeSpan Pause(int retry, TimeSpan? retryAfter)
    {
        // Doubles with each retry and adds up to a second of jitter: retry 1 waits 2.0 to 2.999
        // seconds, retry 4 waits 16.0 to 16.999.
        TimeSpan backOff = TimeSpan.FromSeconds(Math.Pow(2, retry)) +
                           TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
        // A Retry-After longer than the back-off wins; a null value, or a negative span from a
        // past date, compares false and leaves the back-off.
        TimeSpan pause = retryAfter > backOff ? retryAfter.Value : backOff;
        return pause < MaxPause ? pause : MaxPause;
    }

    /// <summary>
    /// The server's own figure, and preferred over guessing: it has watched how loaded
    /// it is. HTTP allows it to be a date as well as a number of seconds.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter?.Delta is { } delta)
        {
            return delta;
        }

        if (response.Headers.RetryAfter?.Date is { } date)
        {
            // A date becomes the time left until then, which is negative once the date has passed;
            // Pause then ignores it.
            return date - DateTimeOffset.UtcNow;
        }

        return null;
    }

    /// <summary>
    /// Waits for the answer's headers no longer than <see cref="ApiTimeout"/>; the body is
    /// read afterwards, where <see cref="Copy"/> watches for it stalling.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancel)
    {
        // Linked and disposed per request, so the header deadline ends with this call while the
        // caller's cancel still reaches it.
        using var within = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        within.CancelAfter(ApiTimeout);
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, within.Token);
    }

    private async Task<long> Copy(Stream input, Stream output, long have, long size,
        Action<long> progress, CancellationToken cancel)
    {
        byte[] buffer = new byte[81920];

        // Run by this loop rather than as a field for the transfer: that is a long-lived
        // token, and the one rule stated for every other timeout in this file is not to
        // hold one past the attempt it guards. Linking against `cancel` is what keeps the
        // caller's Cancel reaching here, so a link with nothing to say ends exactly the
        // attempts it always did.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        while (true)
        {
            // Rearming before each read makes _stall a limit on one silent read, not on the whole
            // transfer: a slow download may run for an hour as long as bytes keep arriving.
            stall.CancelAfter(_stall);
            int read = await input.ReadAsync(buffer, stall.Token);
            // Zero bytes means the server closed the body; the caller compares the returned count
            // with Size to tell a finished file from a short one.
            if (read == 0)
            {
                return have;
            }

            // More than the file should ever contain means the range answer was wrong, and
            // counting on would pass it off as a checksum failure after the whole file.
            if (have + read > size)
            {
                throw new IOException("the download is bigger than Software Centre said");
            }

            // The write uses only cancel, so a stall is detected while waiting on the network,
            // never while writing to disk.
            await output.WriteAsync(buffer.AsMemory(0, read), cancel);

            have += read;
            progress(have);
        }
    }

    private static bool IsSha256(string text)
    {
        // One byte larger than a digest, so a value that decodes to more than 32 bytes either
        // fails for lack of room or writes 33 and is rejected by the count.
        Span<byte> bytes = stackalloc byte[33];
        return Convert.TryFromBase64String(text, bytes, out int written) && written == 32;
    }

    private static string? Text(JsonElement element, string name)
    {
        // Non-string values such as numbers count as absent.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
