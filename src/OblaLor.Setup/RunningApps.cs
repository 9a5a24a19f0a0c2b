/*
 * Checks which of a fixed set of apps are running and closes them. Each app has an ID that callers
 * pass, a process name and a display label. Quit asks every chosen app to close and waits. After
 * that, only the apps this product manages are killed. BlockedMessage turns the IDs of blocking
 * apps into the sentence shown to the user, naming them and adding a note about saving when Word
 * or Outlook is among them.
 */
using System.Diagnostics;

namespace OblaLor.Setup;

/// <summary>
/// Which of the apps a setup touches are running, and closing them so the setup can go on.
/// </summary>
internal static class RunningApps
{
    /// <summary>
    /// Process is the name without ".exe", as GetProcessesByName expects. Manages marks the apps
    /// that Quit may kill; Word and Outlook have it false.
    /// </summary>
    private static readonly (string AppId, string Process, string Label, bool Manages)[] Watched =
    [
        ("oblalor-word", "WINWORD", "Word", false),
        ("oblalor-outlook", "OUTLOOK", "Outlook", false),
        ("oblalor-desktop", "OblaLor", "OblaLor", true),
        ("oblalor-desktop-doc-sync", "OblaLorDocumentSync", "OblaLor Desktop Doc Sync", true),
        ("oblalor-doc-launcher", "OblaLorDocLauncher", "OblaLor Doc Launcher", true),
    ];

    /// <summary>
    /// Results follow Watched's order, not the caller's, and IDs not in Watched are ignored.
    /// </summary>
    public static IReadOnlyList<string> Blocking(IEnumerable<string> apps) =>
        Watched.Where(app => apps.Contains(app.AppId) && IsRunning(app.Process))
            .Select(app => app.AppId).ToList();

    /// <summary>
    /// The display names of the given apps.
    /// </summary>
    public static IReadOnlyList<string> Programs(IEnumerable<string> apps) =>
        Watched.Where(app => apps.Contains(app.AppId)).Select(app => app.Label).ToList();

    /// <summary>
    /// True when any given ID belongs to an app marked false for Manages, which means Word or
    /// Outlook.
    /// </summary>
    public static bool AreOffice(IEnumerable<string> apps) => Watched.Any(app => apps.Contains(app.AppId) && !app.Manages);

    /// <summary>
    /// Asks each app to close, waits up to the given time, then kills the ones this product manages.
    /// Word and Outlook are only asked, so their prompts to save can keep them open.
    /// </summary>
    public static void Quit(IReadOnlyCollection<string> apps, TimeSpan wait)
    {
        var held = Watched.Where(app => apps.Contains(app.AppId)).ToList();
        foreach (var app in held)
        {
            foreach (var process in Process.GetProcessesByName(app.Process))
            {
                using (process)
                {
                    // Only posts a close request to the main window. A process without one stays
                    // running for the kill step or the wait.
                    process.CloseMainWindow();
                }
            }
        }

        var deadline = DateTime.UtcNow + wait;
        // Polls every 250 ms until all chosen apps are gone or the deadline passes. Example: a
        // 10-second wait checks about 40 times at most.
        while (DateTime.UtcNow < deadline && held.Any(app => IsRunning(app.Process)))
        {
            Thread.Sleep(250);
        }

        foreach (var app in held.Where(app => app.Manages))
        {
            foreach (var process in Process.GetProcessesByName(app.Process))
            {
                using (process)
                {
                    try
                    {
                        // Kills the whole process tree, then waits up to 5 seconds for it to exit.
                        // A timeout there doesn't throw.
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                    // A process can end on its own between the lookup and the kill: the work is
                    // already done, and the files it had open are free.
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Example: ["Word", "Outlook", "OblaLor"] gives "Word, Outlook and OblaLor", and a single
    /// name comes back as it is.
    /// </summary>
    public static string Sentence(IReadOnlyList<string> names) =>
        names.Count is 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

    public static string BlockedMessage(string what, IReadOnlyList<string> appIds)
    {
        var names = Programs(appIds);
        if (names.Count is 0)
        {
            // None of the IDs is a watched app, so the message names no program.
            return $"{what} couldn't be removed. Try again to carry on from there, or see the details below.";
        }

        var these = names.Count is 1 ? "it" : "them";
        var are = names.Count is 1 ? "is" : "are";
        var message = $"{what} couldn't be removed while {Sentence(names)} {are} open. Quit and retry closes {these} and carries on from there.";

        return AreOffice(appIds) ? message + " Open documents are offered for saving first." : message;
    }

    private static bool IsRunning(string process)
    {
        // Only the count matters, so each process handle is released right away.
        var running = Process.GetProcessesByName(process);
        foreach (var match in running)
        {
            match.Dispose();
        }

        return running.Length > 0;
    }
}
