namespace OblaLor.Setup.Core;

/// <summary>Whether a downloaded installer should take the place of what is on this computer.</summary>
public static class InstallerSwitch
{
    /// <summary>
    /// A working install (its config there, apps installed, nothing left to change) is kept;
    /// anything short of that is replaced.
    /// </summary>
    public static bool Replace(bool hasConfig, int installedCount, bool takingUpdates) =>
        !(hasConfig && installedCount > 0 && takingUpdates);
}
