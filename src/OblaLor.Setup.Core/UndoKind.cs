/*
 * Kinds of change that can be undone: settings, add-ins, or an app.
 */
namespace OblaLor.Setup.Core;

public enum UndoKind
{
    Settings,
    AddIns,
    App
}
