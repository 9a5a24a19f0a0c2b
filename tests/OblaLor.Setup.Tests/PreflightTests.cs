/*
 * Tests the preflight checks against a bundle manifest and FakePreflight. The checks cover the
 * matching arch, the files of the laid-out bundle, disk space for the chosen apps, and the lock
 * that keeps two setups from running at once.
 */
namespace OblaLor.Setup.Tests;

public class PreflightTests
{
    /// <summary>
    /// Install sizes differ by orders of magnitude, so a sum shows which entries were counted.
    /// </summary>
    static readonly BundleManifest Bundle = BundleManifest.Read("""
        { "arch": "x64", "apps": [
          { "app": "oblalor-updater", "role": "exe", "sha256": "u", "installBytes": 10 },
          { "app": "oblalor-word", "role": "cab", "sha256": "w", "installBytes": 200 },
          { "app": "oblalor-desktop", "arch": "x64", "role": "exe", "sha256": "d", "installBytes": 3000 },
          { "app": "oblalor-desktop", "arch": "arm64", "role": "exe", "sha256": "a", "installBytes": 40000 } ] }
        """);

    /// <summary>
    /// The two setups carry their manifest hashes; the updater and the cab don't, yet the files
    /// check passes. So only setups are compared by hash, and the other files need only exist.
    /// </summary>
    static FakePreflight Laid() => new()
    {
        Files =
        {
            ["/u/OblalorUpdater.exe"] = "anything",
            ["/u/cache/oblalor-word.cab"] = "anything",
            ["/u/setups/oblalor-desktop-win-x64-Setup.exe"] = "d",
            ["/u/setups/oblalor-desktop-win-arm64-Setup.exe"] = "a",
        },
    };

    static CheckResult Run(Check check, FakePreflight host, string arch = "x64", params string[] wanted) =>
        Preflight.Run(check, Bundle, arch, wanted, "/u", host);

    [Fact]
    public void EachCheckHasItsRule()
    {
        Assert.True(Run(Check.ComputerType, Laid()).Passed);
        Assert.Equal(Blocker.WrongVersion, Run(Check.ComputerType, Laid(), "arm64").Blocker);
        // Without a manifest there is no arch to compare, so any computer passes.
        Assert.True(Preflight.Run(Check.ComputerType, null, "arm64", [], "/u", Laid()).Passed);

        Assert.True(Run(Check.InstallerFiles, Laid()).Passed);

        // Word and the x64 desktop need 200 + 3000 = 3200 bytes, more than the 3100 free. The
        // updater's 10 and the arm64 setup's 40000 aren't counted.
        var space = Run(Check.DiskSpace, new FakePreflight { Free = 3100 }, "x64", "oblalor-word", "oblalor-desktop");
        Assert.Equal((Blocker.DiskSpace, 3200L, 3100L), (space.Blocker, space.NeededBytes, space.FreeBytes));
        // The desktop app alone needs 3000, which fits in 3100.
        Assert.True(Run(Check.DiskSpace, new FakePreflight { Free = 3100 }, "x64", "oblalor-desktop").Passed);
        // A negative free-space figure doesn't block the install.
        Assert.True(Run(Check.DiskSpace, new FakePreflight { Free = -1 }, "x64", "oblalor-desktop").Passed);

        Assert.True(Run(Check.OtherSetup, Laid()).Passed);
        Assert.Equal(Blocker.Busy, Run(Check.OtherSetup, new FakePreflight { Lock = false }).Blocker);
    }

    [Fact]
    public void DamagedFilesAreTheMissingOnesAndTheChangedSetups()
    {
        var host = Laid();
        host.Files.Remove("/u/cache/oblalor-word.cab");
        host.Files["/u/setups/oblalor-desktop-win-x64-Setup.exe"] = "changed";

        // Results come in manifest order, by file name: first the missing cab, then the changed
        // setup.
        Assert.Equal(["oblalor-word.cab", "oblalor-desktop-win-x64-Setup.exe"], Preflight.DamagedFiles(Bundle, "/u", host));
        Assert.Equal(Blocker.Damaged, Run(Check.InstallerFiles, host).Blocker);
    }
}
