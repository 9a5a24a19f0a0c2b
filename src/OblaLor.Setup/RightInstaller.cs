/*
 * Downloads the desktop installer MSI from a URL into the user's Downloads folder under the name
 * the final URL gives it, which must be an installer's. The file is streamed to a temp file first,
 * which is deleted if anything fails. Every copy with the same name
 * is deleted first, whether in Downloads or in any folder Windows Installer lists as an
 * InstallSource of a related product, except copies inside the Windows Installer cache. The temp
 * file is then moved into Downloads.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using OblaLor.Setup.Core;

namespace OblaLor.Setup;

/// <summary>
/// Fetches the desktop installer MSI into the user's Downloads folder, removing older copies of the
/// same file first.
/// </summary>
internal static class RightInstaller
{
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Example: "oblalor-desktop-installer-1.2.3.msi" matches in any letter case; "…-1.2.msi" does
    /// not.
    /// </summary>
    private static readonly Regex MsiName = new(@"^oblalor-desktop-installer-\d+\.\d+\.\d+\.msi$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The folder is compared as a plain case-insensitive string, so a different spelling of the
    /// same Downloads path does not match.
    /// </summary>
    public static bool IsDownloadedMsi(string path) =>
        MsiName.IsMatch(Path.GetFileName(path))
        && string.Equals(Path.GetDirectoryName(path), Downloads(), StringComparison.OrdinalIgnoreCase);

    // Streamed to a temp name first: the real name would otherwise be overwritten by a truncated
    // file that a fast enough prompt answer could already hand to msiexec.
    public static async Task<string> Fetch(string url, Action<string> log)
    {
        var downloads = Downloads();
        var temp = Path.Combine(Path.GetTempPath(), "AlvoNia-" + Guid.NewGuid().ToString("N") + ".msi");

        string name;
        try
        {
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Taken from the final request URI's path, after any redirects, so query strings never
                // become part of the name.
                name = Path.GetFileName(response.RequestMessage?.RequestUri?.LocalPath ?? "");
                // A URL ending in "/" gives an empty name, and is rejected like one with characters
                // Windows forbids.
                if (name.Length is 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new IOException("The download has no file name");
                }
                // Only an installer's name may replace the copies of that name kept on this PC.
                if (!MsiName.IsMatch(name))
                {
                    throw new IOException("The download is not a OblaLor installer");
                }

                using var file = File.Create(temp);
                await response.Content.CopyToAsync(file);
            }

            var target = Path.Combine(downloads, name);

            // The same MSI can sit in more than one folder, and would then be shown twice.
            foreach (var existing in SameName(name, downloads))
            {
                log("Removing " + existing);
                File.Delete(existing);
            }

            Directory.CreateDirectory(downloads);
            // The Downloads copy was deleted above, so overwrite: false throws only if a file of that
            // name appears in between.
            File.Move(temp, target, overwrite: false);
            log("Downloaded " + target);
            return target;
        }
        finally
        {
            // Left only when the download, a deletion or the move failed; after the move it is gone.
            File.Delete(temp);
        }
    }

    // Every folder a msiexec install records as the one the MSI came from, as well as Downloads.
    // GetFolderPath alone is not right: Downloads can be redirected anywhere, or be OneDrive's.
    private static IEnumerable<string> SameName(string name, string downloads)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in InstallFolders().Append(downloads))
        {
            var candidate = Path.Combine(folder, name);
            // seen keeps a folder listed twice from yielding the same path twice. Copies under the
            // Windows Installer cache are never offered for deletion.
            if (seen.Add(candidate) && File.Exists(candidate) && !MachinePaths.Inside(InstallerCache(), candidate))
            {
                yield return candidate;
            }
        }
    }

    private static IEnumerable<string> InstallFolders()
    {
        foreach (var code in Product.Related(UninstallRun.UpgradeCode))
        {
            var folder = ProductInfo(code, "InstallSource");
            if (folder.Length > 0)
            {
                yield return folder;
            }
        }
    }

    private static string ProductInfo(string product, string property)
    {
        // Room for 512 characters. Any nonzero result, including a buffer that is too small,
        // yields "", so that product's folder is skipped.
        var buffer = new System.Text.StringBuilder(512);
        var length = buffer.Capacity;
        return MsiGetProductInfo(product, property, buffer, ref length) == 0 ? buffer.ToString() : "";
    }

    private static string Downloads()
    {
        var known = DownloadsFolder;
        // On a failed HRESULT, path is not used, and the profile's Downloads folder is the
        // fallback.
        if (SHGetKnownFolderPath(ref known, 0, IntPtr.Zero, out var path) != 0)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        var folder = Marshal.PtrToStringUni(path) ?? "";
        // The shell allocates the string, which is freed once it has been copied into a managed
        // string.
        Marshal.FreeCoTaskMem(path);
        return folder;
    }

    private static string InstallerCache() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, System.Text.StringBuilder value, ref int length);
}
