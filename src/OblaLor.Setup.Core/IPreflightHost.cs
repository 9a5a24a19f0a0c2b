/*
 * Gives the preflight checks their machine access: file checks, hashing, free space, the
 * single-copy lock, and the installer's removal of itself when a check stops it.
 */
namespace OblaLor.Setup.Core;

/// <summary>Host operations for <see cref="Preflight"/>: the parts that touch the machine.</summary>
public interface IPreflightHost
{
    bool FileExists(string path);
    string Sha256(string path);

    /// <returns>free bytes on the volume holding this folder, or <c>-1</c> when it cannot be known</returns>
    long FreeBytes(string folder);

    /// <summary>
    /// Takes the claim on this copy, so a second copy of setup cannot run at the same time.
    /// </summary>
    bool ClaimSetupLock();

    /// <summary>
    /// The installer's own removal, for whatever is stopping this copy. This leaves what is
    /// installed exactly as it is.
    /// </summary>
    void RemoveThisInstaller();
}
