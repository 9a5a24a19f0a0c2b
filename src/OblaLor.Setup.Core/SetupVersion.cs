namespace OblaLor.Setup.Core;

/// <summary>Setup's own product version, as the exe's version information gives it.</summary>
public static class SetupVersion
{
    /// <summary>The version without the build metadata after a '+', or "unknown".</summary>
    public static string Show(string? version) => version is null ? "unknown" : version.Split('+')[0];

    /// <summary>Only two known versions compare; an unknown one is never older.</summary>
    public static bool InstalledIsOlder(string? installed, string? current) =>
        installed is not null && current is not null && InstallPlan.CompareVersions(Show(installed), Show(current)) < 0;
}
