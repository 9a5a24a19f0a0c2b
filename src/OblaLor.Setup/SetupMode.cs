namespace OblaLor.Setup;

/// <summary>What the window was started to do.</summary>
internal enum SetupMode
{
    Install,
    Modify,
    Uninstall,
    Repair
}
