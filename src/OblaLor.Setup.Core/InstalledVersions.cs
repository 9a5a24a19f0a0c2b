/*
 * What is installed, in words for the log and the Details page, and as JSON for `status`.
 */
using System.Text;
using System.Text.Json;

namespace OblaLor.Setup.Core;

public static class InstalledVersions
{
    /// <summary>"Word add-in 1.2.0, OblaLor desktop app 2.0.1", in catalog order, or "nothing".</summary>
    public static string Describe(IReadOnlyDictionary<string, string> installed)
    {
        var apps = Catalog.Apps.Where(app => installed.ContainsKey(app.App)).Select(app => $"{app.Display} {installed[app.App]}").ToList();
        return apps.Count == 0 ? "nothing" : string.Join(", ", apps);
    }

    /// <summary>One line for the suite and its channel, then one per app.</summary>
    public static string Text(string? suiteVersion, Snapshot snapshot)
    {
        var text = new StringBuilder()
            .Append("OblaLor for Windows ").Append(suiteVersion is null ? "isn't installed" : SetupVersion.Show(suiteVersion)).Append('\n')
            .Append("Updater channel: ").Append(snapshot.UpdaterChannel);
        foreach (var app in Catalog.Apps)
        {
            text.Append('\n').Append(app.Display).Append(": ")
                .Append(snapshot.Installed.TryGetValue(app.App, out var version) ? version : "not installed");
            if (snapshot.Off.Contains(app.App)) text.Append(", turned off");
            else if (Channel(snapshot, app.App) != snapshot.UpdaterChannel) text.Append(" (").Append(Channel(snapshot, app.App)).Append(')');
        }
        return text.ToString();
    }

    public static string Json(string? suiteVersion, Snapshot snapshot)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("version", suiteVersion is null ? null : SetupVersion.Show(suiteVersion));
            json.WriteString("channel", snapshot.UpdaterChannel);
            json.WriteStartArray("apps");
            foreach (var app in Catalog.Apps)
            {
                json.WriteStartObject();
                json.WriteString("app", app.App);
                json.WriteString("version", snapshot.Installed.TryGetValue(app.App, out var version) ? version : null);
                json.WriteString("channel", Channel(snapshot, app.App));
                json.WriteBoolean("off", snapshot.Off.Contains(app.App));
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    private static string Channel(Snapshot snapshot, string app) =>
        snapshot.AppChannels.TryGetValue(app, out var channel) ? channel : snapshot.UpdaterChannel;
}
