/*
 * Wraps a caller-supplied msiexec run in a retry loop for the busy code 1618 and turns exit codes
 * into messages for the user. Retry runs once, then runs again only while the code stays
 * AlreadyRunning. SourceMissing picks out the two source codes, and Describe words the codes named
 * here.
 */
namespace OblaLor.Setup.Core;

/// Waiting for `msiexec`, shared by the setup and the service.
///
/// `msiexec.exe` returns 1618 when another install is already in progress, so a run
/// is retried for a while before its code is reported.
public static class Msiexec
{
    public const int AlreadyRunning = 1618;
    public const int TimedOut = 1460;

    /// How many times it may be started, counting the first.
    public const int Attempts = 12;

    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(5);

    // Windows Installer's own codes for the source not being there or answering: 1612
    // when the installation source isn't available, 1706 when no valid source can be
    // found. These are not retried, only reported.
    public const int SourceAbsent = 1612;
    public const int NoValidSource = 1706;

    public static bool SourceMissing(int code) =>
        code == SourceAbsent || code == NoValidSource;

    /// Runs it, retrying while another install is still going. Whatever else came back
    /// is left to the caller to say what it means here.
    ///
    /// `wait` pauses between attempts — the caller passes its own cancellation, so a
    /// cancelled step stops waiting.
    public static int Retry(Func<int> run, Action<TimeSpan> wait)
    {
        var code = run();
        // At most Attempts runs in all: with 12 runs and a 5-second Pause, an installer that stays
        // busy gets 11 pauses, about 55 seconds, before 1618 is returned.
        for (var attempt = 1; attempt < Attempts && code == AlreadyRunning; attempt++)
        {
            // The pause comes only between runs, never before the first run or after the last one.
            wait(Pause);
            code = run();
        }
        return code;
    }

    /// What a code means to the person waiting on it.
    public static string Describe(int code) => code switch
    {
        TimedOut => $"msiexec didn't finish in {Limit.TotalMinutes:0} minutes and was stopped",
        AlreadyRunning => "another install was still running (msiexec exited 1618)",
        SourceAbsent or NoValidSource =>
            $"Windows can't find the installer package of the OblaLor version already on this computer (msiexec exited {code}). "
            + "Run Microsoft's Program Install and Uninstall troubleshooter and remove OblaLor, "
            + "or put that version's MSI back where it was installed from",
        _ => $"msiexec exited {code}",
    };
}
