/*
 * Checks UninstallRun's step list and the actions it asks of the FakeHost, whose Calls record each
 * action in order. A run keeps each step's state, so running it again repeats only the steps that
 * are not Done. The updater's own removal is held back when an earlier step fails.
 */
namespace OblaLor.Setup.Tests;

public class UninstallRunTests
{
    static UninstallRun Installed() =>
        new("/u", "/la", new Dictionary<string, string> { ["oblalor-desktop"] = "1.0.0", ["oblalor-doc-launcher"] = "1.0.0" });

    [Fact]
    public void RemovesTheAddInsThenEachAppThenSetupLast()
    {
        var run = Installed();
        Assert.Equal(["Word add-in", "Outlook add-in", "OblaLor desktop app", "OblaLor Doc Launcher", "the OblaLor updater"],
            run.Steps.Select(step => step.Display));
        var host = new FakeHost();

        run.Run(host, removeProduct: true);

        Assert.True(run.Finished);
        // Progress is reported before the first step and after each one. The updater's uninstall
        // runs during the first add-in step and the second adds no call. The product is removed
        // before the remaining folders.
        Assert.Equal(["progress 0/5", "run OblalorUpdater.exe --uninstall", "progress 1/5", "progress 2/5",
            "run Update.exe --uninstall --silent", "remove OblaLor", "progress 3/5",
            "run Update.exe --uninstall --silent", "remove OblaLorDocLauncher", "progress 4/5",
            "remove product", "remove OblaLorAddins", "drop extras", "remove u", "progress 5/5"], host.Calls);
    }

    [Fact]
    public void CarriesOnPastAFailureAndResumesFromIt()
    {
        var run = Installed();
        var host = new FakeHost();
        host.Files["/la/OblaLor/Update.exe"] = "";
        host.Exits["Update.exe --uninstall --silent"] = 0;

        run.Run(host, removeProduct: true);

        Assert.Equal(StepState.Failed, run.Steps[2].State);
        Assert.Equal(["its files are still in use"], run.Steps[2].Problems);
        Assert.Equal(StepState.Done, run.Steps[3].State);
        Assert.Equal(StepState.Pending, run.Steps.Last().State);
        Assert.DoesNotContain("remove product", host.Calls);

        host.Files.Clear();
        host.Calls.Clear();
        run.Run(host, removeProduct: true);

        Assert.True(run.Finished);
        // Only the failed desktop app step and the pending updater step remain, hence 0/2, and the
        // retry starts with the failed one.
        Assert.Equal(["progress 0/2", "run Update.exe --uninstall --silent", "remove OblaLor", "progress 1/2"], host.Calls.Take(4));
        Assert.Contains("remove product", host.Calls);
    }

    [Fact]
    public void TheUpdatersOwnProblemsHoldBackSetupsRemoval()
    {
        // With no apps installed, only the two add-in steps and the updater's step exist. The
        // problems the host reports make that last step fail.
        var run = new UninstallRun("/u", "/la", new Dictionary<string, string>());
        var host = new FakeHost();
        host.Exits["OblalorUpdater.exe --uninstall"] = 1;
        host.Problems.Add("couldn't delete the cache");

        run.Run(host, removeProduct: true);

        Assert.Equal([StepState.Done, StepState.Done, StepState.Failed], run.Steps.Select(step => step.State));
        Assert.Equal(["couldn't delete the cache"], run.Steps.Last().Problems);
        Assert.DoesNotContain("remove product", host.Calls);
        Assert.Contains("The OblaLor updater wasn't removed: couldn't delete the cache", host.Logged);
    }

    [Fact]
    public void ProblemsInReadsWarningsAndErrorsSinceTheUpdaterLastStarted() =>
        Assert.Equal(["b locked", "c"], UninstallRun.ProblemsIn(
            "1 ERROR a\r\n2 INFO OblalorUpdater 1.0 from x\r\n\r\n3 WARN b locked\n4 INFO fine\n5 ERROR c\n6 WARN"));
}
