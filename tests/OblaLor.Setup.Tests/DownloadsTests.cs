/*
 * Tests the download client against a scripted HTTP handler. It covers resolving a release's
 * metadata, where only answers that may pass later are retried, and fetching the setup file into a
 * temporary folder with resume, restart and checksum handling. Each test gets a fresh folder,
 * which Dispose deletes. The client's waits are recorded in _pauses instead of slept, so retry
 * counts can be checked with no delay.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OblaLor.Setup.Tests;

public class DownloadsTests : IDisposable
{
    static readonly Wanted Desktop = new(PayloadKind.Setup, "oblalor-desktop", "OblaLor desktop app", "stable");
    static readonly byte[] Content = Encoding.ASCII.GetBytes("the desktop app's setup");
    /// <summary>
    /// Base64 SHA-256 of Content, the form the release answer carries and the fetched file is
    /// checked against.
    /// </summary>
    static readonly string Hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Content));
    /// <summary>
    /// xUnit builds one instance per test, so every test gets its own empty folder.
    /// </summary>
    readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    readonly List<TimeSpan> _pauses = new();

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The delay callback only records the pause and returns at once, so a test that retries
    /// finishes immediately and _pauses counts the waits.
    /// </summary>
    Downloads With(FakeServer server) =>
        new(new HttpClient(server), "http://centre/", "x64", (pause, _) => { _pauses.Add(pause); return Task.CompletedTask; });

    static Func<HttpRequestMessage, HttpResponseMessage> Answer(HttpStatusCode status, string json = "") =>
        _ => new HttpResponseMessage(status) { Content = new StringContent(json) };

    /// <summary>
    /// Size defaults to 23 because Content, "the desktop app's setup", is 23 ASCII bytes. Hash and
    /// size can be overridden to build invalid answers.
    /// </summary>
    static string Release(string hash = null, long size = 23, string role = "exe") =>
        $$"""{ "version": "1.2.3", "file": { "filename": "OblaLor-Setup.exe", "role": "{{role}}", "sha256": "{{hash ?? Hash}}", "size": {{size}} } }""";

    [Fact]
    public async Task ResolveRetriesWhatMayPassAndStopsAtWhatWont()
    {
        // A 503 followed by a good answer means one retry, hence exactly one recorded pause. The
        // request path is built from the app, the "x64" arch and the channel.
        var server = new FakeServer(Answer(HttpStatusCode.ServiceUnavailable), Answer(HttpStatusCode.OK, Release()));
        var file = await With(server).Resolve(Desktop, default);
        Assert.Equal(("1.2.3", "OblaLor-Setup.exe", 23L), (file.Version, file.FileName, file.Size));
        Assert.Equal("http://centre/v1/apps/oblalor-desktop/windows/x64/stable/update", server.Requests[0].RequestUri.ToString());
        Assert.Single(_pauses);

        // 404 and 400 are final: each gives its own problem after a single request, without
        // retrying.
        var missing = new FakeServer(Answer(HttpStatusCode.NotFound));
        Assert.Equal(DownloadProblem.NoRelease, (await Assert.ThrowsAsync<DownloadException>(() => With(missing).Resolve(Desktop, default))).Problem);
        var refused = new FakeServer(Answer(HttpStatusCode.BadRequest));
        Assert.Equal(DownloadProblem.Offline, (await Assert.ThrowsAsync<DownloadException>(() => With(refused).Resolve(Desktop, default))).Problem);
        Assert.Single(missing.Requests);
        Assert.Single(refused.Requests);
        // FakeServer repeats its last answer, so a lasting 502 is tried Downloads.Attempts times
        // before Resolve gives up.
        var down = new FakeServer(Answer(HttpStatusCode.BadGateway));
        await Assert.ThrowsAsync<DownloadException>(() => With(down).Resolve(Desktop, default));
        Assert.Equal(Downloads.Attempts, down.Requests.Count);
    }

    [Fact]
    public async Task ResolveChecksEveryFieldOfTheAnswer()
    {
        // The app name is checked before any request is sent; a FakeServer with no answers would
        // fail on its first send.
        await Assert.ThrowsAsync<ArgumentException>(() => With(new FakeServer()).Resolve(Desktop with { App = "../x" }, default));

        // Both faults of one answer are reported together, joined by "; ". A malformed answer
        // counts as Offline, not NoRelease.
        var bad = await Assert.ThrowsAsync<DownloadException>(() => With(new FakeServer(Answer(HttpStatusCode.OK, Release("abc", 0)))).Resolve(Desktop, default));
        Assert.Equal(DownloadProblem.Offline, bad.Problem);
        Assert.Contains("the checksum isn't a base64 SHA-256; the size '0' isn't usable", bad.Message);

        // A release whose file role is "cab" instead of "exe" is treated as no usable release.
        var cab = await Assert.ThrowsAsync<DownloadException>(() => With(new FakeServer(Answer(HttpStatusCode.OK, Release(role: "cab")))).Resolve(Desktop, default));
        Assert.Equal(DownloadProblem.NoRelease, cab.Problem);
    }

    RemoteFile File => new(Desktop, "1.2.3", "OblaLor-Setup.exe", Hash, Content.Length);

    static Func<HttpRequestMessage, HttpResponseMessage> Bytes(HttpStatusCode status, byte[] bytes) =>
        _ => new HttpResponseMessage(status) { Content = new ByteArrayContent(bytes) };

    [Fact]
    public async Task FetchResumesOnPartialContentAndStartsOverOnAWholeAnswer()
    {
        // The partial file holds the first five bytes, so Fetch asks for "bytes=5-" and appends
        // the 206 body to them.
        System.IO.File.WriteAllBytes(Path.Combine(_folder, "OblaLor-Setup.exe.part"), Content.Take(5).ToArray());
        var resumed = new FakeServer(Bytes(HttpStatusCode.PartialContent, Content.Skip(5).ToArray()));
        var path = await With(resumed).Fetch(File, _folder, _ => { }, default);
        Assert.Equal(Content, System.IO.File.ReadAllBytes(path));
        Assert.Equal("bytes=5-", resumed.Requests[0].Headers.Range.ToString());

        System.IO.File.Delete(path);
        // A 200 answer to a range request carries the whole file, so the four stale bytes must be
        // discarded; appending would give "the the desktop app's setup".
        System.IO.File.WriteAllBytes(path + ".part", Encoding.ASCII.GetBytes("the "));
        await With(new FakeServer(Bytes(HttpStatusCode.OK, Content))).Fetch(File, _folder, _ => { }, default);
        Assert.Equal(Content, System.IO.File.ReadAllBytes(path));
    }

    [Fact]
    public async Task FetchGivesUpOnASecondBadChecksumAndOnAWithdrawnFile()
    {
        // Wrong bytes fail the checksum and one more full download is tried. Then Damaged is
        // thrown, and nothing is left in the folder, not even the partial file.
        var damaged = new FakeServer(Bytes(HttpStatusCode.OK, Encoding.ASCII.GetBytes("not the desktop's setup")));
        var failure = await Assert.ThrowsAsync<DownloadException>(() => With(damaged).Fetch(File, _folder, _ => { }, default));
        Assert.Equal(DownloadProblem.Damaged, failure.Problem);
        Assert.Equal(2, damaged.Requests.Count);
        Assert.Empty(Directory.GetFiles(_folder));

        // A 404 while fetching means the file was withdrawn, and it is reported as Gone rather
        // than NoRelease.
        var gone = await Assert.ThrowsAsync<DownloadException>(() => With(new FakeServer(Answer(HttpStatusCode.NotFound))).Fetch(File, _folder, _ => { }, default));
        Assert.Equal(DownloadProblem.Gone, gone.Problem);
    }
}
