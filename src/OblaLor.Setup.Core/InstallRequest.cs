using System.Collections.Generic;

namespace OblaLor.Setup.Core;

/// <summary>Everything that decides what an install does, gathered once so the decision takes no I/O of its own.</summary>
public sealed record InstallRequest(
    string UpdaterChannel,
    IReadOnlyDictionary<string, string> AppChannels,
    string UpdaterDirectory,
    string LocalAppData,
    string Arch,
    IReadOnlyCollection<string>? Off = null,
    IReadOnlyDictionary<string, string>? Installed = null,
    IReadOnlyDictionary<string, string>? Bundle = null,
    string? SavedUpdaterChannel = null,
    IReadOnlyDictionary<string, string>? SavedAppChannels = null,
    bool Repair = false,
    bool InsideInstaller = false);
