/*
 * Empties the updater's folder of everything except its logs subfolder, deleting each entry on its
 * own so that one locked file doesn't stop the rest.
 */
namespace OblaLor.Setup.Core;

/// <summary>
/// What the updater leaves in its own folder besides its logs.
/// </summary>
public static class UpdaterExtras
{
    private const string Logs = "logs";

    /// <summary>
    /// Removes everything in the updater's folder except its logs.
    /// </summary>
    public static void Remove(string updaterDirectory, Action<string> log)
    {
        if (!Directory.Exists(updaterDirectory))
        {
            return;
        }

        // ToList takes a snapshot first, so deleting entries never disturbs the enumeration.
        foreach (string path in Directory.EnumerateFileSystemEntries(updaterDirectory).ToList())
        {
            if (!Path.GetFileName(path).Equals(Logs, StringComparison.OrdinalIgnoreCase))
            {
                Delete(updaterDirectory, path, log);
            }
        }
    }

    private static void Delete(string updaterDirectory, string path, Action<string> log)
    {
        // Any entry that MachinePaths.Inside rejects for this folder is skipped without a message.
        if (!MachinePaths.Inside(updaterDirectory, path))
        {
            return;
        }

        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            else
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leaving these is not fatal: they make no difference to what is running.
            log($"Couldn't delete {Path.GetFileName(path)}: {ex.Message}");
        }
    }
}
