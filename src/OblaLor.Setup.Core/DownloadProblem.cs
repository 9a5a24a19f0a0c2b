/*
 * Kinds of failure a DownloadException carries from a lookup or a download.
 */
namespace OblaLor.Setup.Core;

public enum DownloadProblem
{
    Offline,
    NoRelease,
    Gone,
    Damaged,
    Untrusted
}
