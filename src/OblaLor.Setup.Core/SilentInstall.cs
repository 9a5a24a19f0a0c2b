/*
 * Runs an unattended setup and reduces the outcome to exit code 0 or 1 for a deployment tool. Run
 * keeps a strict order: it claims the setup lock, finishes any pending rollback, loads the
 * snapshot, refuses the slim installer, builds the request and stops early if every app is off. It
 * then decides an action for each app, runs the preflight checks only when some app changes, and
 * finally calls the supplied run delegate. Every early stop is logged through the host before the
 * code is returned, and Describe turns a failed check into the logged reason.
 */
using System;
using System.Linq;

namespace OblaLor.Setup.Core
{
    /// <summary>A setup run that a deployment tool can order without a window</summary>
    public static class SilentInstall
    {
        public const int Ok = 0;
        public const int Failed = 1;

        /// <summary>The request the student's Software Centre choices come to</summary>
        public static InstallRequest Request(Snapshot snapshot, string updaterDirectory,
            string localAppData, string arch, bool repair = false, bool insideInstaller = false)
        {
            // An app gets a non-empty channel only when its stored channel differs from the
            // updater's; an app with no stored channel, or one matching the updater, gets an empty
            // string.
            return new InstallRequest(snapshot.UpdaterChannel,
                Catalog.Apps.ToDictionary(app => app.App,
                    app => snapshot.AppChannels.TryGetValue(app.App, out var channel) && channel != snapshot.UpdaterChannel
                        ? channel : ""),
                updaterDirectory, localAppData, arch, snapshot.Off.ToArray(),
                snapshot.Installed, snapshot.Bundle, snapshot.UpdaterChannel, snapshot.AppChannels,
                Repair: repair, InsideInstaller: insideInstaller);
        }

        /// <summary>Runs a setup with no window</summary>
        /// <param name="load">The student's choices, read once this run holds the setup lock</param>
        /// <param name="run">The installation, which throws <see cref="InstallFailedException"/></param>
        /// <returns>The exit code: <see cref="Ok"/> or <see cref="Failed"/></returns>
        /// <remarks>"Nothing needs doing" is decided before an app is decided, and counts as a setup
        /// that worked</remarks>
        public static int Run(Func<Snapshot> load, string updaterDirectory, string localAppData,
            string arch, IInstallerHost host, IPreflightHost preflight,
            Action<InstallRequest, IInstallerHost> run, bool repair = false,
            bool insideInstaller = false)
        {
            // Only one setup may run at a time, so this comes first of all
            if (!preflight.ClaimSetupLock())
            {
                host.Log("Another OblaLor setup is running, so the silent install stopped");
                return Failed;
            }
            // A rollback the last run left behind is finished before anything else is decided
            if (Rollback.Pending(updaterDirectory, host))
            {
                host.Log("An earlier install didn't finish");
                Rollback.Undo(updaterDirectory, host);
            }

            // Read only now, after the lock is held and any rollback has finished, as the load
            // parameter requires.
            var snapshot = load();
            // The slim installer downloads its apps in its window, so it can't install silently
            if (snapshot.Manifest?.Slim == true)
            {
                host.Log("The slim installer downloads its apps in its window, so it can't install silently");
                return Failed;
            }
            var request = Request(snapshot, updaterDirectory, localAppData, arch, repair, insideInstaller);
            // Nothing to do ISN'T a failure
            if (Catalog.Apps.All(app => InstallPlan.IsOff(request, app.App)))
            {
                host.Log("Every app is turned off, so there's nothing to install");
                return Ok;
            }
            // Every catalog app gets a decision; ToDictionary throws if the catalog lists the same
            // app twice.
            var plan = Catalog.Apps.ToDictionary(app => app.App, app => InstallPlan.Decide(request, app));

            // When every action is None, no preflight runs and no start message is logged, but run is
            // still called below.
            if (plan.Values.Any(action => action != AppAction.None))
            {
                // Only apps that will be downloaded or rewritten are passed to preflight as the
                // wanted set.
                var wanted = plan.Where(pair => pair.Value is AppAction.Install or AppAction.Update)
                    .Select(pair => pair.Key).ToArray();
                // OtherSetup is skipped because ClaimSetupLock above already holds the lock
                foreach (var check in Preflight.Order.Where(check => check != Check.OtherSetup))
                {
                    var result = Preflight.Run(check, snapshot.Manifest, arch, wanted,
                        updaterDirectory, preflight);
                    // The first failed check ends the run, and the checks after it in
                    // Preflight.Order are not tried.
                    if (!result.Passed)
                    {
                        host.Log("The silent install stopped: "
                            + Describe(result, snapshot.Manifest, arch, updaterDirectory, preflight));
                        return Failed;
                    }
                }
                host.Log(repair
                    ? "Repairing without a window. Every app that's installed is put back over itself"
                    : "Installing without a window");
            }

            try
            {
                // Only InstallFailedException becomes exit code 1; any other exception propagates
                // out of Run.
                run(request, host);
            }
            catch (InstallFailedException cause)
            {
                host.Log("The silent install failed: " + cause.Message);
                return Failed;
            }
            // Loads the snapshot a second time, so the log shows what is installed after the run
            // rather than before it.
            host.Log("Installed: " + InstalledVersions.Describe(load().Installed));
            return Ok;
        }

        /// <summary>
        /// Builds the clause that follows "The silent install stopped:"; a blocker not listed here
        /// throws, and Damaged asks preflight for the file list again instead of reusing the check
        /// result.
        /// </summary>
        private static string Describe(CheckResult result, BundleManifest? bundle, string arch,
            string updaterDirectory, IPreflightHost preflight) => result.Blocker switch
        {
            Blocker.WrongVersion => $"this MSI carries the {bundle?.Arch} apps and this computer is {arch}",
            // Names the files rather than counting them
            Blocker.Damaged => $"missing or changed: {string.Join(", ",
                Preflight.DamagedFiles(bundle, updaterDirectory, preflight))}",
            Blocker.DiskSpace => $"needs {result.NeededBytes:N0} bytes and {result.FreeBytes:N0} are free",
            Blocker.Busy => "another OblaLor setup is running",
            Blocker.Offline => result.Detail ?? "Software Centre couldn't be reached",
            _ => throw new ArgumentOutOfRangeException(nameof(result), result.Blocker, null),
        };
    }
}
