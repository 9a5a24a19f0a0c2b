using System.IO;

namespace OblaLor.Setup.Core
{
    /// <summary>One file the updater has to be holding</summary>
    public sealed record Wanted(PayloadKind Kind, string App, string Display, string Channel)
    {
        /// <summary>The role string a manifest record carries</summary>
        public string Role => Kind switch
        {
            PayloadKind.AddIn => "cab",
            PayloadKind.Updater or PayloadKind.Setup => "exe",
            _ => throw new System.ArgumentOutOfRangeException(nameof(Kind)),
        };

        /// <summary>Where the updater keeps it</summary>
        public string Destination(string updaterDirectory, string arch) => Kind switch
        {
            PayloadKind.Updater => Path.Combine(updaterDirectory, "OblalorUpdater.exe"),
            PayloadKind.AddIn => Path.Combine(updaterDirectory, "cache", App + ".cab"),
            PayloadKind.Setup => Path.Combine(updaterDirectory, "setups", Catalog.SetupFile(App, arch)),
            _ => throw new System.ArgumentOutOfRangeException(nameof(Kind)),
        };
    }

    /// <summary>One file the channel holds</summary>
    public sealed record RemoteFile(Wanted Wanted, string Version, string FileName, string Sha256, long Size);
}
