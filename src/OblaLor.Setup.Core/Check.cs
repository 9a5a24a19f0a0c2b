/*
 * Names each preflight check made before the machine is changed: architecture, installer files,
 * disk space, another running copy and the distribution service.
 */
namespace OblaLor.Setup.Core;

/// <summary>
/// Before committing: what can be decided without changing the machine. Some of these
/// can only be approximate before an installation really starts, and where that is so
/// <see cref="IPreflightHost"/> answers with an allowance in mind rather than a measure.
/// </summary>
public enum Check
{
    /// <summary>The bundle must match Windows' own idea of the computer's architecture.</summary>
    ComputerType,

    InstallerFiles,
    DiskSpace,

    /// <summary>
    /// Another Setup run is already going. Stops before anything is changed.
    /// </summary>
    OtherSetup,
    SoftwareCentre
}
