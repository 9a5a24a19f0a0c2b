/*
 * Finds each install of the old MSI product through the host, uninstalls it and reports whether
 * any of them went. It also tells, from the two add-in classes' code bases, whether the bundle
 * already serves both. All registry, msiexec and log work goes through IInstallerHost, so the
 * class keeps no state.
 */
using System;
using System.Linq;

namespace OblaLor.Setup.Core;

/// <summary>
/// The add-ins of the old MSI-installed product, which the bundle removes before it takes over
/// their classes.
/// </summary>
public static class LegacyAddIns
{
    // The old product's upgrade code.
    public const string UpgradeCode = "{1662C915-D804-4DF0-9598-F24F193F3250}";

    public const string WordClsid = "{C5B4E1A4-8B24-4B02-A3AE-70647F87AB60}";
    public const string OutlookClsid = "{1EC72D32-E8D5-491A-B215-2A48BA75C054}";

    /// <summary>The registry key one of the two classes' InprocServer32 sits at, or null for another GUID.</summary>
    public static string? CodeBaseKey(string clsid) => clsid switch
    {
        WordClsid => $@"Software\Classes\CLSID\{WordClsid}\InprocServer32",
        OutlookClsid => $@"Software\Classes\CLSID\{OutlookClsid}\InprocServer32",
        _ => null,
    };

    /// <summary>
    /// A code base counts as the bundle's when its path contains that folder name in any case; null
    /// counts as not owned.
    /// </summary>
    public static bool OwnedByBundle(string? codeBase) =>
        codeBase is not null && codeBase.Contains("OblaLorAddins", StringComparison.OrdinalIgnoreCase);

    /// <summary>True only when both classes already point at the bundle's add-ins folder.</summary>
    public static bool BundleOwns(IInstallerHost host) =>
        OwnedByBundle(host.AddInCodeBase(WordClsid)) && OwnedByBundle(host.AddInCodeBase(OutlookClsid));

    /// <summary>
    /// msiexec exit codes that Remove treats as the product having gone.
    /// </summary>
    private static readonly int[] Removed =
    [
        0,
        1605,
        1641,
        3010,
    ];

    /// <returns>true when the old MSI is gone</returns>
    public static bool Remove(IInstallerHost host)
    {
        var removed = false;
        foreach (var product in host.RelatedProducts(UpgradeCode))
        {
            host.Log($"Removing the old OblaLor for Microsoft Office add-ins {product}");
            var code = host.UninstallMsi(product);
            // One success among several related products is enough to return true; with no related
            // products the result stays false.
            if (Removed.Contains(code))
            {
                removed = true;
                host.Log("The old OblaLor for Microsoft Office add-ins were removed");
            }
            else
            {
                host.Log($"The old OblaLor for Microsoft Office add-ins weren't removed: msiexec exited {code}");
            }
        }
        return removed;
    }
}
