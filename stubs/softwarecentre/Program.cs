/*
 * Stand-in for Software Centre, the service OblaLor's apps are published on, which can't be had
 * here: a small HTTP server on loopback answering the addresses the setup uses, from a folder of
 * files laid out as those addresses are, <folder>/<app>/<arch>/<channel>/<version>/<file>:
 *
 *   /v1/apps/<app>/windows/<arch>/<channel>/update      the newest version's file: version, name,
 *                                                        role, SHA-256 and size, computed from it
 *   .../versions/<version>/files/<file>                  the file, with byte ranges
 *   .../download                                         a redirect to the newest version's file
 *
 *   mono softwarecentre.exe <folder> [port]              (port 5080 unless given)
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OblaLor.SoftwareCentre;

/// <summary>
/// Serves app releases over HTTP on loopback from a folder. Main takes one request at a time and
/// hands it to Answer, which refuses dot segments and backslashes with 404. Update describes the
/// first file in the highest parseable version folder, download redirects to that file, and a files
/// path serves bytes, honouring only an open-ended bytes=N- range. Main logs I/O and listener
/// errors and closes each response in a finally block.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length is 0 or > 2 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("softwarecentre.exe <folder> [port]");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{(args.Length > 1 ? args[1] : "5080")}/");
        listener.Start();
        Console.WriteLine($"Software Centre is answering from {Path.GetFullPath(args[0])}");
        while (true)
        {
            var context = listener.GetContext();
            try
            {
                Answer(args[0], context);
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine(ex.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private static void Answer(string root, HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {request.Headers["Range"]}");
        var parts = request.Url.AbsolutePath.Trim('/').Split('/');
        if (parts.Length < 7 || parts[0] != "v1" || parts[1] != "apps" || parts[3] != "windows" || parts.Any(part => part is "." or ".." || part.Contains('\\')))
        {
            response.StatusCode = 404;
            return;
        }
        var (app, arch, channel, rest) = (parts[2], parts[4], parts[5], parts.Skip(6).ToArray());
        var releases = Path.Combine(root, app, arch, channel);
        switch (rest)
        {
            case ["update"] when Newest(releases) is { } newest:
                var file = new FileInfo(newest);
                var role = file.Extension.TrimStart('.').ToLowerInvariant();
                using (var sha = SHA256.Create())
                using (var stream = file.OpenRead())
                    Send(response, "application/json", Encoding.UTF8.GetBytes(
                        $"{{ \"version\": \"{file.Directory!.Name}\", \"file\": {{ \"filename\": \"{file.Name}\", \"role\": \"{role}\", " +
                        $"\"sha256\": \"{Convert.ToBase64String(sha.ComputeHash(stream))}\", \"size\": {file.Length} }} }}"));
                return;
            case ["download"] when Newest(releases) is { } newest:
                response.Redirect($"/v1/apps/{app}/windows/{arch}/{channel}/versions/{Path.GetFileName(Path.GetDirectoryName(newest))}/files/{Path.GetFileName(newest)}");
                return;
            case ["versions", var version, "files", var name] when File.Exists(Path.Combine(releases, version, name)):
                Range(response, File.ReadAllBytes(Path.Combine(releases, version, name)), request.Headers["Range"]);
                return;
            default:
                response.StatusCode = 404;
                return;
        }
    }

    /// <summary>The one file of the highest version's folder.</summary>
    private static string? Newest(string releases) =>
        !Directory.Exists(releases) ? null
            : Directory.GetDirectories(releases).OrderByDescending(folder => Version.TryParse(Path.GetFileName(folder), out var version) ? version : new Version())
                .Select(folder => Directory.GetFiles(folder).FirstOrDefault()).FirstOrDefault(file => file is not null);

    /// <summary>The whole file, or from the byte an open-ended Range asks for.</summary>
    private static void Range(HttpListenerResponse response, byte[] bytes, string? range)
    {
        if (range is not null && range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range.Substring(6, range.Length - 7), out var from) && from < bytes.Length)
        {
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
            Send(response, "application/octet-stream", bytes.Skip((int)from).ToArray());
            return;
        }
        Send(response, "application/octet-stream", bytes);
    }

    private static void Send(HttpListenerResponse response, string type, byte[] body)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
