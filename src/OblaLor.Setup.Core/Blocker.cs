/*
 * Reasons preflight can refuse to go on; None when nothing blocks.
 */
namespace OblaLor.Setup.Core;

public enum Blocker
{
    None,
    WrongVersion,
    Damaged,
    DiskSpace,
    Busy,
    Offline
}
