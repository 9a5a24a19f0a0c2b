/*
 * Exercises the Rollback journal in the updater folder "/u" with a FakeHost. Record appends undo
 * steps and Pending reports whether any remain. Undo replays them and returns the steps it could
 * not undo, which stay recorded for the next Undo.
 */
namespace OblaLor.Setup.Tests;

public class RollbackTests
{
    const string Updater = "/u";

    [Fact]
    public void UndoesNewestFirstAndKeepsWhatCouldNotBeUndone()
    {
        var host = new FakeHost();
        host.Files["/u/updater-settings.json"] = "new";
        host.Folders.Add("/la/OblaLor");
        Rollback.Record(Updater, host, new UndoStep(UndoKind.Settings, "/u/updater-settings.json", "old"));
        Rollback.Record(Updater, host, new UndoStep(UndoKind.AddIns, "/u/OblalorUpdater.exe", null));
        Rollback.Record(Updater, host, new UndoStep(UndoKind.App, "/la/OblaLor", null));
        // Exit code 5 for the updater's uninstall makes the AddIns step fail, so it is the only
        // step returned and it stays pending. Clearing the exit codes lets the second Undo finish
        // it.
        host.Exits["OblalorUpdater.exe --uninstall"] = 5;
        Assert.True(Rollback.Pending(Updater, host));

        var left = Rollback.Undo(Updater, host);

        Assert.Equal("old", host.Files["/u/updater-settings.json"]);
        Assert.False(host.Exists("/la/OblaLor"));
        Assert.Equal([UndoKind.AddIns], left.Select(step => step.Kind));
        Assert.True(host.Cleanup);
        Assert.True(Rollback.Pending(Updater, host));
        host.Exits.Clear();
        Assert.Empty(Rollback.Undo(Updater, host));
        Assert.False(Rollback.Pending(Updater, host));
        Assert.False(host.Cleanup);
    }

    [Fact]
    public void SettingsThatWereNotThereAreDeleted()
    {
        var host = new FakeHost();
        // The previous content is read before the file exists, so undo has to remove the file
        // instead of writing content back.
        Rollback.Record(Updater, host, new UndoStep(UndoKind.Settings, "/u/updater-settings.json", host.Read("/u/updater-settings.json")));
        host.Files["/u/updater-settings.json"] = "new";
        Rollback.Undo(Updater, host);
        Assert.False(host.Exists("/u/updater-settings.json"));
    }
}
