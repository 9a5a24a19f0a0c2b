/*
 * The rollback journal: each change an install makes is recorded before it is made, so a failed
 * or interrupted install can be undone, now or by the cleanup at the next sign-in. Every read and
 * write goes through IInstallerHost.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaLor.Setup.Core;

/// <summary>
/// One change to undo. Settings: Path's earlier Content, none when there was no file. AddIns: the
/// updater that installed them. App: the Velopack app's folder.
/// </summary>
public sealed record UndoStep(UndoKind Kind, string Path, string? Content);

public static class Rollback
{
    private static readonly JsonSerializerOptions Format = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string JournalPath(string updaterDirectory) => Path.Combine(updaterDirectory, "rollback.json");

    public static void Record(string updaterDirectory, IInstallerHost host, UndoStep step) =>
        Save(updaterDirectory, host, [.. Steps(updaterDirectory, host), step]);

    public static bool Pending(string updaterDirectory, IInstallerHost host) => Steps(updaterDirectory, host).Count > 0;

    /// <summary>
    /// Undoes the journal, newest step first. The steps that couldn't be undone stay journaled,
    /// and the cleanup at the next sign-in is asked for exactly when some are left.
    /// </summary>
    public static IReadOnlyList<UndoStep> Undo(string updaterDirectory, IInstallerHost host)
    {
        var left = new List<UndoStep>();
        foreach (var step in Steps(updaterDirectory, host).AsEnumerable().Reverse())
        {
            try
            {
                if (!Revert(step, host)) left.Insert(0, step);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                host.Log($"Couldn't undo the change to {step.Path}: {ex.Message}");
                left.Insert(0, step);
            }
        }
        if (left.Count == 0) Forget(updaterDirectory, host);
        else Save(updaterDirectory, host, left);
        host.ScheduleCleanup(left.Count > 0);
        return left;
    }

    public static void Forget(string updaterDirectory, IInstallerHost host)
    {
        if (host.Exists(JournalPath(updaterDirectory))) host.Delete(JournalPath(updaterDirectory));
    }

    private static bool Revert(UndoStep step, IInstallerHost host)
    {
        switch (step.Kind)
        {
            case UndoKind.Settings:
                host.Log($"Putting back {Path.GetFileName(step.Path)}");
                if (string.IsNullOrEmpty(step.Content)) host.Delete(step.Path);
                else host.Write(step.Path, step.Content!);
                return true;
            case UndoKind.AddIns:
                host.Log("Removing the Word and Outlook add-ins");
                return host.Run(step.Path, "--uninstall") == 0;
            case UndoKind.App:
                host.Log($"Removing {step.Path}");
                var uninstaller = Path.Combine(step.Path, "Update.exe");
                if (host.Exists(uninstaller)) host.Run(uninstaller, "--uninstall --silent");
                host.RemoveFolder(step.Path);
                return !host.Exists(step.Path);
            default:
                throw new ArgumentOutOfRangeException(nameof(step), step.Kind, null);
        }
    }

    private static List<UndoStep> Steps(string updaterDirectory, IInstallerHost host)
    {
        var journal = JournalPath(updaterDirectory);
        return host.Exists(journal) ? JsonSerializer.Deserialize<List<UndoStep>>(host.Read(journal), Format) ?? [] : [];
    }

    private static void Save(string updaterDirectory, IInstallerHost host, List<UndoStep> steps) =>
        host.Write(JournalPath(updaterDirectory), JsonSerializer.Serialize(steps, Format));
}
