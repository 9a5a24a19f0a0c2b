/*
 * Tests reading the machine's state: the updater settings, a bundle's manifest, and Machine.Load,
 * which scans a temporary machine for installed apps, their versions and channels.
 */
namespace OblaLor.Setup.Tests;

public class MachineTests
{
    [Fact]
    public void UpdaterSettingsKeepOnlyKnownChannels()
    {
        // The main "nightly" becomes "stable" and an app on "nightly" is dropped. An entry without
        // an app is ignored, and a later entry for the same app wins (beta, then alpha).
        var (channel, apps, off) = OblaLor.Setup.Core.Machine.ReadUpdater("""
            { "channel": "nightly", "apps": [ { "app": "oblalor-word", "channel": "beta" }, { "app": "oblalor-outlook", "channel": "nightly" },
              { "app": "oblalor-word", "channel": "alpha" }, { "channel": "beta" } ], "off": [ "oblalor-desktop" ] }
            """);
        Assert.Equal("stable", channel);
        Assert.Equal(new Dictionary<string, string> { ["oblalor-word"] = "alpha" }, apps);
        Assert.Equal(["oblalor-desktop"], off);
        // Missing settings give the "stable" channel.
        Assert.Equal("stable", OblaLor.Setup.Core.Machine.ReadUpdater(null).Item1);

        Assert.Equal("beta", OblaLor.Setup.Core.Machine.ReadChannel("""{ "channel": "beta" }"""));
        // Read on its own, an unknown channel gives null instead of a fallback.
        Assert.Null(OblaLor.Setup.Core.Machine.ReadChannel("""{ "channel": "nightly" }"""));
    }

    [Fact]
    public void TheBundleTakesTheFirstEntryForThisComputer()
    {
        // For arm64 the x64 entry is skipped and the arm64 one (1.1.0) is taken; the later entry
        // without an arch (1.2.0) comes too late. An add-in's cab entry counts as well.
        const string manifest = """
            { "arch": "arm64", "slim": true, "apps": [ { "app": "oblalor-desktop", "version": "1.0.0", "arch": "x64" },
              { "app": "oblalor-desktop", "version": "1.1.0", "arch": "arm64", "role": "exe", "sha256": "h", "installBytes": 9 },
              { "app": "oblalor-desktop", "version": "1.2.0" }, { "app": "oblalor-word", "version": "3.0.0", "role": "cab" } ] }
            """;
        Assert.Equal(new Dictionary<string, string> { ["oblalor-desktop"] = "1.1.0", ["oblalor-word"] = "3.0.0" },
            OblaLor.Setup.Core.Machine.ReadBundle(manifest, "arm64"));

        var read = BundleManifest.Read(manifest);
        Assert.Equal(("arm64", true, 4), (read.Arch, read.Slim, read.Apps.Count));
        // The version isn't part of BundleApp, and a missing arch reads as "any".
        Assert.Equal(new BundleApp("oblalor-desktop", "arm64", "exe", "h", 9), read.Apps[1]);
        Assert.Equal("any", read.Apps[2].Arch);
        Assert.Null(BundleManifest.Read(null));
    }

    [Fact]
    public void LoadFindsTheNewestVersionOfEachAppAndItsChannel()
    {
        using var machine = new Machine();
        var packages = Directory.CreateDirectory(Path.Combine(machine.Root, "OblaLor", "packages")).FullName;
        // 1.10.0 must beat 1.9.0 by numeric comparison. The delta package and the name without a
        // version are not counted, or 2.0.0 would win.
        foreach (var name in new[] { "OblaLor-x64-1.9.0-full.nupkg", "OblaLor-x64-1.10.0-full.nupkg", "OblaLor-x64-2.0.0-delta.nupkg", "OblaLor-x64-beta-full.nupkg" })
            File.WriteAllText(Path.Combine(packages, name), "");
        File.WriteAllText(Path.Combine(machine.Root, "OblaLor", "sc-settings.json"), """{ "channel": "alpha" }""");
        // The folder named "old" isn't a version, so 3.2.0 is the newest Word add-in.
        foreach (var version in new[] { "3.1.0", "3.2.0", "old" })
            Directory.CreateDirectory(Path.Combine(machine.Root, "OblaLorAddins", "oblalor-word", version));
        Directory.CreateDirectory(machine.Updater);
        File.WriteAllText(Path.Combine(machine.Updater, "updater-settings.json"), """{ "channel": "beta", "apps": [ { "app": "oblalor-desktop", "channel": "stable" } ] }""");

        var snapshot = OblaLor.Setup.Core.Machine.Load("x64");

        Assert.Equal(new Dictionary<string, string> { ["oblalor-word"] = "3.2.0", ["oblalor-desktop"] = "1.10.0" }, snapshot.Installed);
        Assert.Equal("beta", snapshot.UpdaterChannel);
        // The desktop app's channel comes from its own sc-settings.json (alpha), not from the
        // updater's per-app entry (stable).
        Assert.Equal("alpha", snapshot.AppChannels["oblalor-desktop"]);
        // With no bundle manifest on the machine, Manifest stays null.
        Assert.Null(snapshot.Manifest);
    }
}
