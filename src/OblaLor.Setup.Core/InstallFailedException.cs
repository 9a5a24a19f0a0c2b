/*
 * An install that stopped and was rolled back, carrying what the rollback couldn't undo and
 * whether the person at the computer stopped it.
 */
namespace OblaLor.Setup.Core;

public sealed class InstallFailedException(string message, IReadOnlyList<UndoStep> leftovers, bool cancelled, Exception? inner)
    : Exception(message, inner)
{
    /// <summary>The steps still in the journal, for the cleanup at the next sign-in.</summary>
    public IReadOnlyList<UndoStep> Leftovers { get; } = leftovers;

    public bool Cancelled { get; } = cancelled;
}
