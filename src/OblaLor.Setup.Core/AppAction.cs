namespace OblaLor.Setup.Core;

/// <summary>
/// What a confirmed file and what is installed mean for one app, once this content's list is put
/// beside what the machine holds.
/// </summary>
public enum AppAction
{
    /// <summary>Installed from another source, whose file is what it is on Software Centre as well.</summary>
    None,

    /// <summary>Not there (or its file is no longer on Software Centre): the confirmed file is installed.</summary>
    Install,

    /// <summary>There from an older release: the confirmed file puts it on the current one.</summary>
    Update,

    /// <summary>There with this release's version but a different file, on a channel that has gone.</summary>
    Remove,

    /// <summary>
    /// Installed from a channel of its own, which this content's list does not poll.
    /// </summary>
    Retarget
}
