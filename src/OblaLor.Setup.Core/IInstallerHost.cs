/*
 * Gathers every action that touches the machine behind one interface, so UninstallRun and the rest
 * of the installer call through it and tests can substitute fakes. Results come back as plain
 * values: exit codes as ints that callers such as UninstallRun read as success only when zero, and
 * problems as lists of one-line strings.
 */
namespace OblaLor.Setup.Core;

/// <summary>
/// Everything the installer does to the machine: running a helper program and waiting
/// for it, reading and replacing files. Behind one interface so the work in between can
/// be exercised with fakes.
/// </summary>
public interface IInstallerHost
{
    /// <summary>
    /// Each call is one line; UninstallRun logs one line per step and one per problem.
    /// </summary>
    void Log(string message);

    /// <summary>
    /// Replaces <paramref name="path"/> with <paramref name="text"/>, creating the
    /// folders above it as needed.
    /// </summary>
    void Write(string path, string text);

    /// <returns>The program's own exit code</returns>
    int Run(string file, string arguments);

    /// <summary>
    /// Launches <paramref name="file"/> and returns without waiting.
    /// </summary>
    void Start(string file);

    /// <summary>
    /// UninstallRun first reports 0 of the pending count, then one more after each step it
    /// finishes.
    /// </summary>
    void Progress(int completed, int total);

    /// <summary>
    /// The lines the updater reported back after <c>--uninstall</c>: problems it collected
    /// while removing. Empty when there were none.
    /// </summary>
    IReadOnlyList<string> UpdaterProblems(string updaterDirectory);

    /// <summary>
    /// Removes setup's own product from the Programs list.
    /// </summary>
    /// <returns>its exit code</returns>
    int RemoveProduct();

    /// <summary>Remove a folder and everything under it. No error when it is already gone.</summary>
    void RemoveFolder(string path);

    /// <summary>
    /// Removes what the updater's own uninstall mode never takes with it. Called only
    /// once there is nothing left that could be running from them.
    /// </summary>
    void DropUpdaterExtras(string updaterDirectory);

    /// <summary>
    /// The product codes of what else reports the same identifier.
    /// </summary>
    IReadOnlyList<string> RelatedProducts(string upgradeCode);

    /// <returns>msiexec's exit code</returns>
    int UninstallMsi(string productCode);

    /// <summary>
    /// Hides an application's entry in the Programs list.
    /// </summary>
    /// <returns>whether the entry existed</returns>
    bool HideUninstallEntry(string key);

    string Read(string path);

    void Delete(string path);

    /// <summary>
    /// UninstallRun uses this to confirm that a removed app's files are really gone.
    /// </summary>
    bool Exists(string path);

    /// <summary>
    /// Leaves behind a detached helper that waits for this process to exit and then removes
    /// this installer's folder. Only when <paramref name="needed"/> says so.
    /// </summary>
    void ScheduleCleanup(bool needed);

    /// <returns>the installed file's URL, or <c>null</c> when the add-in is not registered</returns>
    string? AddInCodeBase(string clsid);

    /// <summary>
    /// Forgets an app setup has removed, so it no longer sits in the version file waiting
    /// to be reinstalled. <paramref name="app"/> is the app id.
    /// </summary>
    void ForgetInstalledApp(string app);
}
