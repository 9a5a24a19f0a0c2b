/*
 * The update channels Software Centre serves; anything else read from a file is ignored.
 */
namespace OblaLor.Setup.Core;

public static class Channels
{
    public static readonly IReadOnlyList<string> All = ["stable", "beta", "alpha"];

    public static bool Known(string channel) => All.Contains(channel, StringComparer.Ordinal);
}
