/*
 * Kinds of payload handled: the updater, an add-in, or setup itself.
 */
namespace OblaLor.Setup.Core;

public enum PayloadKind
{
    Updater,
    AddIn,
    Setup
}
