namespace OblaLor.Setup.Core;

/// One app's entry in the package manifest.
public sealed record BundleApp(string App, string Arch, string Role, string Sha256, long InstallBytes);
