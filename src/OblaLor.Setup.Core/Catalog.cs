/*
 * The apps this setup knows: the Word and Outlook add-ins, which the updater installs, and the
 * Velopack desktop apps, each with its own folder under LocalAppData and its own setup.
 */
using System.Runtime.InteropServices;

namespace OblaLor.Setup.Core;

/// <summary>One app the picker offers. Exe is the file in the app's current folder.</summary>
public sealed record AppChoice(string App, string Display, bool Velopack, string VelopackRoot, string Exe, bool StartsAfterInstall);

public static class Catalog
{
    /// <summary>The add-ins first, then the Velopack apps: the order steps and progress lines follow.</summary>
    public static readonly AppChoice[] Apps =
    [
        new("oblalor-word", "Word add-in", false, "", "", false),
        new("oblalor-outlook", "Outlook add-in", false, "", "", false),
        new("oblalor-desktop", "OblaLor desktop app", true, "OblaLor", "OblaLor.exe", false),
        new("oblalor-desktop-doc-sync", "OblaLor Desktop Doc Sync", true, "OblaLorDocumentSync", "OblaLorDocumentSync.exe", true),
        new("oblalor-doc-launcher", "OblaLor Doc Launcher", true, "OblaLorDocLauncher", "OblaLorDocLauncher.exe", false),
    ];

    /// <summary>"arm64" on an ARM computer, otherwise "x64".</summary>
    public static string MachineArch() =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>The name a Velopack app's setup has in the updater's setups folder.</summary>
    public static string SetupFile(string app, string arch) => $"{app}-win-{arch}-Setup.exe";
}
