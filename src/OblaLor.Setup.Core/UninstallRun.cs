/*
 * Plans and runs the removal of installed apps and the updater as an ordered list of steps, each
 * ending Done or Failed with its reasons. The constructor fixes the order: every add-in from
 * Catalog, then the installed apps whose Velopack flag is set, then the updater step last with no
 * App. Run can be called again after a partial failure; it skips Done steps and keeps the
 * updater's own problems between calls in _updaterProblems, which alone can hold back the final
 * step. The host does the machine work, and ProblemsIn turns an updater log into the one-line
 * problems the host hands back.
 */
namespace OblaLor.Setup.Core;

/// <summary>
/// Pending until Run tries a step; Finish then sets Done or Failed.
/// </summary>
public enum StepState
{
    Pending,
    Done,
    Failed
}

/// <summary>
/// One thing setup is going to remove, except for the last step, which removes setup.
/// </summary>
public sealed class UninstallStep
{
    internal UninstallStep(AppChoice? app, string display)
    {
        App = app;
        Display = display;
    }

    public AppChoice? App { get; }
    public string Display { get; }
    /// <summary>
    /// Written only by Run and Finish.
    /// </summary>
    public StepState State { get; internal set; }

    /// <summary>Why it failed, one line each. Empty until it fails.</summary>
    public IReadOnlyList<string> Problems { get; internal set; } = [];
}

/// <summary>
/// The removal of an installed setup, which is long-running, fallible, and has to stop
/// Setup from removing itself out from under a process that is still running.
/// </summary>
public sealed class UninstallRun
{
    /// <summary>
    /// What identifies Setup in the Programs list, across every version of it.
    /// </summary>
    public const string UpgradeCode = "{7B2E9A14-6C31-4E58-A1D0-3F8C5B7E2104}";

    /// <summary>
    /// Where the add-ins are collected, under the local application data folder.
    /// </summary>
    public const string AddInsFolder = "OblaLorAddins";

    /// <summary>
    /// The warnings and errors the updater's log holds since it last started, each without
    /// the words its log puts at the start of a line.
    /// </summary>
    public static IReadOnlyList<string> ProblemsIn(string log)
    {
        // Blank lines are dropped and each line is trimmed, so Windows line endings leave no
        // trailing carriage return.
        string[] lines = log.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        // The last line naming the updater together with " from " marks its latest start;
        // FindLastIndex gives -1 when there is none, and the whole log is then read.
        int since = Array.FindLastIndex(lines, line => line.Contains(" OblalorUpdater ", StringComparison.Ordinal)
            && line.Contains(" from ", StringComparison.Ordinal));

        // Each line splits into at most three parts: a first word, the level, and the rest kept
        // whole. For "12:00 WARN add-in x locked" the result is "add-in x locked"; an INFO line,
        // or one with fewer than three words, is skipped.
        return lines.Skip(Math.Max(since, 0))
            .Select(line => line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3 && parts[1] is "WARN" or "ERROR")
            .Select(parts => parts[2].Trim())
            .ToList();
    }

    private readonly string _updaterDirectory;
    private readonly string _localAppData;
    /// <summary>
    /// Null until the updater's uninstall has run; afterwards, the problems it reported that belong
    /// to no add-in. It persists across Run calls so a retry can skip the updater once it reported
    /// none.
    /// </summary>
    private IReadOnlyList<string>? _updaterProblems;

    public UninstallRun(string updaterDirectory, string localAppData,
        IReadOnlyDictionary<string, string> installed)
    {
        _updaterDirectory = updaterDirectory;
        _localAppData = localAppData;

        var steps = new List<UninstallStep>();
        // Add-ins are listed whether installed or not, because one updater uninstall handles them
        // all; Velopack apps are listed only when installed holds their app id.
        steps.AddRange(Catalog.Apps.Where(app => !app.Velopack).Select(app => new UninstallStep(app, app.Display)));
        steps.AddRange(Catalog.Apps.Where(app => app.Velopack && installed.ContainsKey(app.App))
            .Select(app => new UninstallStep(app, app.Display)));
        steps.Add(new UninstallStep(null, "the OblaLor updater"));
        Steps = [.. steps];
    }

    public IReadOnlyList<UninstallStep> Steps { get; }

    /// <summary>Every step has worked.</summary>
    public bool Finished => Steps.All(step => step.State == StepState.Done);

    /// <summary>
    /// Whether anything has been attempted — what decides what Back offers. A step left
    /// pending is one not tried, which after a partial removal is a real state.
    /// </summary>
    public bool Started => Steps.Any(step => step.State != StepState.Pending);

    /// <summary>
    /// Removes what is installed, most dependent thing first. Per app and never just the
    /// listing: a failure in one moves on to the rest. A thing already done is not done
    /// again when this is resumed.
    /// </summary>
    public void Run(IInstallerHost host, bool removeProduct)
    {
        // Failed steps are tried again along with untried ones, and the progress total counts only
        // these.
        List<UninstallStep> pending = Steps.Where(step => step.State != StepState.Done).ToList();
        int done = 0;
        host.Progress(done, pending.Count);

        List<UninstallStep> addIns = [.. pending.Where(step => step.App is { Velopack: false })];
        // Runs the updater when any add-in is pending, on the first call (null), or when an
        // earlier call left updater problems; it is skipped only after a clean updater run with no
        // add-ins left.
        if (addIns.Count > 0 || _updaterProblems is not { Count: 0 })
        {
            foreach (UninstallStep step in addIns)
            {
                host.Log($"Removing {step.Display}");
            }

            int exit = host.Run(Path.Combine(_updaterDirectory, "OblalorUpdater.exe"), "--uninstall");
            // Problem lines are fetched only on a non-zero exit, so exit 0 means every add-in step
            // succeeds.
            IReadOnlyList<string> lines = exit == 0 ? [] : host.UpdaterProblems(_updaterDirectory);

            foreach (UninstallStep step in addIns)
            {
                // A problem counts against an add-in when its line contains that add-in's app id,
                // matched case-sensitively.
                Finish(step, lines.Where(problem => problem.Contains(step.App!.App, StringComparison.Ordinal)).ToList(), host);
                host.Progress(++done, pending.Count);
            }

            // Lines naming no pending add-in are the updater's own problems, and they later keep
            // the final step from running.
            List<string> collective = [.. lines.Where(problem => !addIns.Any(
                step => problem.Contains(step.App!.App, StringComparison.Ordinal)))];

            // A failing exit whose log names no step and no wider problem would otherwise
            // let setup's own removal go ahead, so the exit code stands in for what the log
            // would have said.
            if (exit != 0 && collective.Count == 0 && addIns.All(step => step.State == StepState.Done))
            {
                collective.Add($"OblalorUpdater.exe exited {exit}");
            }

            _updaterProblems = collective;
        }

        // Each app is removed by its own Update.exe under local app data, one after another; a
        // failure in one doesn't stop the rest.
        foreach (UninstallStep step in pending.Where(step => step.App is { Velopack: true }))
        {
            host.Log($"Removing {step.Display}");
            string root = Path.Combine(_localAppData, step.App!.VelopackRoot);
            int exit = host.Run(Path.Combine(root, "Update.exe"), "--uninstall --silent");
            List<string> problems = [];
            if (exit != 0)
            {
                problems.Add($"Update.exe exited {exit}");
            }
            else
            {
                // Removal is confirmed by looking for Update.exe and the current folder
                // afterwards, so files still held open fail the step even after a clean exit.
                host.RemoveFolder(root);
                if (host.Exists(Path.Combine(root, "Update.exe")) ||
                    host.Exists(Path.Combine(root, "current")))
                {
                    problems.Add("its files are still in use");
                }
            }

            Finish(step, problems, host);
            host.Progress(++done, pending.Count);
        }

        // Setup itself, last: it is what started all of the above.
        UninstallStep self = Steps[^1];

        // Any other step not done means something was kept, and removing setup would leave
        // it with nothing to finish or offer its removal again.
        if (Steps.Take(Steps.Count - 1).Any(step => step.State != StepState.Done))
        {
            // Returning here leaves the final step as it was and skips its progress report.
            return;
        }

        // Updater problems fail the final step with those same lines, so the product and the
        // updater stay for another attempt.
        if (_updaterProblems is { Count: > 0 })
        {
            Finish(self, _updaterProblems, host);
        }
        else if (removeProduct)
        {
            host.Log($"Removing {self.Display}");
            int exit = host.RemoveProduct();
            Finish(self, exit == 0 ? [] : [Msiexec.Describe(exit)], host);
        }
        else
        {
            // Without removeProduct the step counts as done with nothing removed; the leftovers
            // are still cleared, but the updater folder is kept.
            self.State = StepState.Done;
        }

        if (self.State == StepState.Done)
        {
            RemoveLeftovers(host, removeProduct);
        }

        host.Progress(++done, pending.Count);
    }

    /// <summary>
    /// What the updater's own uninstall leaves behind in a folder it cannot bring itself
    /// to remove: the add-in collection, and whatever a rollback or a failed upgrade never
    /// put back. Which are this installer's to clear away last, when nothing running will
    /// put any of it back.
    /// </summary>
    private void RemoveLeftovers(IInstallerHost host, bool removeProduct)
    {
        Rollback.Forget(_updaterDirectory, host);
        host.RemoveFolder(Path.Combine(_localAppData, AddInsFolder));
        host.DropUpdaterExtras(_updaterDirectory);

        // Only when the Programs list is what is being emptied. Partial removal keeps the
        // updater, which is what finishes it again or offers this removal again later.
        if (removeProduct)
        {
            // Removing the folder last means nothing above still needs the updater that lived in
            // it.
            host.RemoveFolder(_updaterDirectory);
        }
    }

    private static void Finish(UninstallStep step, IReadOnlyList<string> problems, IInstallerHost host)
    {
        // An empty list means success; otherwise each problem gets its own log line naming the
        // step.
        step.State = problems.Count == 0 ? StepState.Done : StepState.Failed;
        step.Problems = problems;

        if (problems.Count == 0)
        {
            host.Log($"{Capitalised(step.Display)} was removed");
            return;
        }

        foreach (string problem in problems)
        {
            host.Log($"{Capitalised(step.Display)} wasn't removed: {problem}");
        }
    }

    /// <summary>
    /// Uppercases only the first character, so a display name beginning "the" opens its log
    /// sentence with "The".
    /// </summary>
    private static string Capitalised(string text) => char.ToUpperInvariant(text[0]) + text[1..];
}
