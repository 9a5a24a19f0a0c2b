namespace OblaLor.Setup.Core;

/// <summary>One preflight check's outcome; the sizes are only filled in by the disk space check.</summary>
public sealed record CheckResult(Blocker Blocker, long NeededBytes, long FreeBytes, string? Detail = null)
{
    public bool Passed => Blocker == Blocker.None;
}
