/*
 * Works out one action per catalog app and then carries the plan out through the host. Decide
 * compares the installed and bundled versions and the saved and requested channels. ProgressLines
 * and Run each build the same action map from Catalog.Apps, so the progress list matches what Run
 * will do. Run writes the updater settings, runs the updater and the app setups, and journals undo
 * steps with Rollback unless every app is off. When setup fails it replays the journal; when setup
 * succeeds it forgets the journal, restores add-ins and then starts the apps.
 */
using System.Text;
using System.Text.Json;

namespace OblaLor.Setup.Core;

public static class InstallPlan
{
	/// <summary>
	/// A null Off collection counts as nothing being off.
	/// </summary>
	public static bool IsOff(InstallRequest request, string app)
	{
		return request.Off?.Contains(app) ?? false;
	}

	public static string UpdaterSettings(string channel, IReadOnlyDictionary<string, string> apps)
	{
		return UpdaterSettings(channel, apps, null);
	}

	/// <summary>
	/// Apps whose channel is empty or rejected by Channels.Known are left out. Entries are sorted
	/// ordinally, so the same input always gives the same text. For example, apps {b:"x", a:""}
	/// writes only b, if Channels.Known accepts "x".
	/// </summary>
	public static string UpdaterSettings(string channel, IReadOnlyDictionary<string, string> apps, IReadOnlyCollection<string>? off)
	{
		if (!Channels.Known(channel))
		{
			throw new ArgumentException("Unknown channel " + channel);
		}
		List<KeyValuePair<string, string>> chosen = apps.Where(pair => pair.Value.Length > 0 && Channels.Known(pair.Value)).OrderBy(pair => pair.Key, StringComparer.Ordinal).ToList();
		StringBuilder builder = new StringBuilder();
		builder.Append("{\n  \"channel\": \"").Append(channel).Append("\",\n  \"apps\": [");
		// An empty app list is closed on the same line, giving "apps": [].
		if (chosen.Count == 0)
		{
			builder.Append(']');
		}
		else
		{
			builder.Append('\n');
			for (int i = 0; i < chosen.Count; i++)
			{
				builder.Append("    { \"app\": \"").Append(chosen[i].Key).Append("\", \"channel\": \"")
					.Append(chosen[i].Value)
					.Append("\" }");
				// Puts a comma between entries but none after the last one.
				if (i + 1 < chosen.Count)
				{
					builder.Append(',');
				}
				builder.Append('\n');
			}
			builder.Append("  ]");
		}
		// Off names are deduplicated, empty names are dropped and the rest are sorted. The "off"
		// key is written only if at least one name remains.
		List<string> offApps = (off ?? Array.Empty<string>()).Where(app => app.Length > 0).Distinct().OrderBy(app => app, StringComparer.Ordinal)
			.ToList();
		if (offApps.Count > 0)
		{
			builder.Append(",\n  \"off\": [");
			for (int j = 0; j < offApps.Count; j++)
			{
				if (j > 0)
				{
					builder.Append(", ");
				}
				builder.Append('"').Append(offApps[j]).Append('"');
			}
			builder.Append(']');
		}
		builder.Append("\n}\n");
		return builder.ToString();
	}

	public static string ScSettings(string channel)
	{
		if (!Channels.Known(channel))
		{
			throw new ArgumentException("Unknown channel " + channel);
		}
		return "{\n  \"channel\": \"" + channel + "\"\n}\n";
	}

	/// <summary>
	/// A non-empty per-app channel overrides the updater channel. An empty one falls back to it.
	/// </summary>
	public static string ChannelFor(InstallRequest request, string app)
	{
		if (request.AppChannels.TryGetValue(app, out string? value) && value.Length > 0)
		{
			return value;
		}
		return request.UpdaterChannel;
	}

	/// <summary>
	/// Returns an empty string when nothing was saved, which never equals a non-empty requested
	/// channel, so Decide then returns Retarget.
	/// </summary>
	public static string SavedChannel(InstallRequest request, string app)
	{
		if (request.SavedAppChannels != null && request.SavedAppChannels.TryGetValue(app, out string? value) && value.Length > 0)
		{
			return value;
		}
		return request.SavedUpdaterChannel ?? "";
	}

	/// <summary>
	/// When there is no Installed map at all, the machine is treated as fresh. Otherwise the checks
	/// run in order: off, missing, repair, older than the bundle, then channel change. An empty
	/// installed version counts as not installed. An app that is off and not installed needs
	/// nothing.
	/// </summary>
	public static AppAction Decide(InstallRequest request, AppChoice app)
	{
		if (request.Installed == null)
		{
			if (!IsOff(request, app.App))
			{
				return AppAction.Install;
			}
			return AppAction.None;
		}
		string? installed = request.Installed.TryGetValue(app.App, out string? installedText) && installedText.Length > 0 ? installedText : null;
		string? bundled = request.Bundle != null && request.Bundle.TryGetValue(app.App, out string? bundleText) ? bundleText : null;
		if (IsOff(request, app.App))
		{
			if (installed != null)
			{
				return AppAction.Remove;
			}
			return AppAction.None;
		}
		if (installed == null)
		{
			return AppAction.Install;
		}
		if (request.Repair)
		{
			return AppAction.Update;
		}
		// For example, installed "1.2.0" against bundled "1.10": the second parts compare 2
		// against 10, so the result is Update.
		if (bundled != null && CompareVersions(installed, bundled) < 0)
		{
			return AppAction.Update;
		}
		if (SavedChannel(request, app.App) != ChannelFor(request, app.App))
		{
			return AppAction.Retarget;
		}
		return AppAction.None;
	}

	/// <summary>
	/// Numeric parts are compared pairwise, and a missing part counts as 0, so "1.2" equals
	/// "1.2.0". Only when all parts match do pre-release numbers decide. A version without one
	/// ranks higher, so "1.0-3" is lower than "1.0", and two pre-release numbers compare
	/// numerically.
	/// </summary>
	public static int CompareVersions(string left, string right)
	{
		var (leftParts, leftPre) = SplitVersion(left);
		var (rightParts, rightPre) = SplitVersion(right);
		int count = Math.Max(leftParts.Length, rightParts.Length);
		for (int i = 0; i < count; i++)
		{
			int leftPart = i < leftParts.Length ? leftParts[i] : 0;
			int rightPart = i < rightParts.Length ? rightParts[i] : 0;
			if (leftPart != rightPart)
			{
				return leftPart.CompareTo(rightPart);
			}
		}
		if (leftPre == rightPre)
		{
			return 0;
		}
		if (!leftPre.HasValue)
		{
			return 1;
		}
		if (!rightPre.HasValue)
		{
			return -1;
		}
		return leftPre.Value.CompareTo(rightPre.Value);
	}

	/// <summary>
	/// A suffix is split off only when the text has exactly one dash, not at the start, and
	/// everything after it parses as an int. Otherwise the whole text is the core. For example,
	/// "1.0-beta" splits into "1" and "0-beta", and the non-numeric piece becomes 0, giving [1,0]
	/// with no pre-release.
	/// </summary>
	private static VersionParts SplitVersion(string text)
	{
		int dash = text.LastIndexOf('-');
		string core = text;
		int? pre = null;
		if (dash > 0 && text.IndexOf('-') == dash && int.TryParse(text.Substring(dash + 1), out int preNumber))
		{
			core = text.Substring(0, dash);
			pre = preNumber;
		}
		string[] pieces = core.Split('.');
		int[] parts = new int[pieces.Length];
		for (int i = 0; i < pieces.Length; i++)
		{
			parts[i] = int.TryParse(pieces[i], out var part) ? part : 0;
		}
		return new VersionParts(parts, pre);
	}

	/// <summary>
	/// Any value outside the five named actions throws.
	/// </summary>
	public static string Status(AppAction action)
	{
		return action switch
		{
			AppAction.Install => "Will install", 
			AppAction.Update => "Will update", 
			AppAction.Remove => "Will remove", 
			AppAction.Retarget => "Will switch channel", 
			AppAction.None => "Up to date", 
			_ => throw new ArgumentOutOfRangeException(nameof(action)), 
		};
	}

	/// <summary>
	/// Returns no lines when every action is None. The add-ins line is left out exactly when
	/// TouchesUpdater would be false, so the lines match the step total counted in Apply. Its
	/// Removing flag is set when every add-in is off. Velopack apps are listed only when they have
	/// an action.
	/// </summary>
	public static IReadOnlyList<ProgressLine> ProgressLines(InstallRequest request)
	{
		Dictionary<string, AppAction> actions = Catalog.Apps.ToDictionary(app => app.App, app => Decide(request, app));
		if (actions.Values.All(action => action == AppAction.None))
		{
			return Array.Empty<ProgressLine>();
		}
		bool allOff = Catalog.Apps.All(app => IsOff(request, app.App));
		List<AppAction> addInActions = Catalog.Apps.Where(app => !app.Velopack).Select(app => actions[app.App]).ToList();
		bool skipAddIns = !allOff && !addInActions.Any(action => action != AppAction.None) && request.SavedUpdaterChannel == request.UpdaterChannel;
		List<ProgressLine> lines = new List<ProgressLine>();
		if (!skipAddIns)
		{
			bool keepsAddIns = Catalog.Apps.Any(app => !app.Velopack && !IsOff(request, app.App));
			lines.Add(new ProgressLine("Word and Outlook Add-Ins", !keepsAddIns));
		}
		foreach (AppChoice item in Catalog.Apps.Where(app => app.Velopack && actions[app.App] != AppAction.None))
		{
			lines.Add(new ProgressLine(item.Display, actions[item.App] == AppAction.Remove));
		}
		return lines;
	}

	/// <summary>
	/// An unknown updater channel throws before anything is changed. When there is nothing to do,
	/// Run only hides entries and restores add-ins.
	/// </summary>
	public static void Run(InstallRequest request, IInstallerHost host)
	{
		if (!Channels.Known(request.UpdaterChannel))
		{
			throw new ArgumentException("Unknown channel " + request.UpdaterChannel);
		}
		Dictionary<string, AppAction> actions = Catalog.Apps.ToDictionary(app => app.App, app => Decide(request, app));
		if (actions.Values.All(action => action == AppAction.None))
		{
			host.Log("Already up to date");
			HideVelopackEntries(request, host);
			RestoreAddIns(request, host);
			return;
		}
		// When every app is off, Apply runs without a journal, so a failure there is not undone.
		if (Catalog.Apps.All(app => IsOff(request, app.App)))
		{
			Apply(request, host, actions, journal: false);
			return;
		}
		IReadOnlyList<string> starts;
		try
		{
			starts = Apply(request, host, actions, journal: true);
		}
		catch (Exception ex)
		{
			// A cancellation is also undone. The InstallFailedException carries the restored steps
			// and the cancelled flag.
			bool cancelled = ex is OperationCanceledException;
			host.Log(cancelled ? "Setup was cancelled" : ex.Message);
			IReadOnlyList<UndoStep> restored = Rollback.Undo(request.UpdaterDirectory, host);
			throw new InstallFailedException(ex.Message, restored, cancelled, ex);
		}
		// Clearing the journal after success keeps a later run from undoing this one. Apps start
		// only after the journal is cleared and the add-ins are restored.
		Rollback.Forget(request.UpdaterDirectory, host);
		RestoreAddIns(request, host);
		foreach (string item in starts)
		{
			host.Start(item);
		}
	}

	/// <summary>
	/// Returns false when no add-in is kept. Outside the installer, any related product under the
	/// shown code means a restore is needed. Otherwise a restore is needed unless the bundle owns
	/// the add-ins.
	/// </summary>
	public static bool AddInsNeedRestore(InstallRequest request, IInstallerHost host)
	{
		if (Catalog.Apps.All(app => app.Velopack || IsOff(request, app.App)))
		{
			return false;
		}
		if (!request.InsideInstaller && host.RelatedProducts(LegacyAddIns.UpgradeCode).Count > 0)
		{
			return true;
		}
		return !LegacyAddIns.BundleOwns(host);
	}

	private static void RestoreAddIns(InstallRequest request, IInstallerHost host)
	{
		List<string> addIns = Catalog.Apps.Where(app => !app.Velopack && !IsOff(request, app.App)).Select(app => app.App)
			.ToList();
		if (addIns.Count == 0)
		{
			return;
		}
		// Legacy removal is attempted only outside the installer. If nothing was removed and the
		// bundle already owns the add-ins, there is nothing to restore.
		bool removedLegacy = !request.InsideInstaller && LegacyAddIns.Remove(host);
		if (!removedLegacy && LegacyAddIns.BundleOwns(host))
		{
			return;
		}
		host.Log(removedLegacy ? "Putting the Word and Outlook add-ins back after removing the old ones" : "Word and Outlook aren't registered from OblaLor for Windows, so the updater will register them again");
		foreach (string item in addIns)
		{
			// Forgetting the kept add-ins makes the forced updater run register them again.
			host.ForgetInstalledApp(item);
		}
		int exitCode = host.Run(Path.Combine(request.UpdaterDirectory, "OblalorUpdater.exe"), "--force");
		// A failed updater run here is only logged and never throws.
		if (exitCode != 0)
		{
			host.Log($"OblalorUpdater.exe exited {exitCode}. The updater puts the add-ins back on its next run");
		}
	}

	/// <summary>
	/// The updater runs when every app is off (so it can uninstall), when any add-in has an action,
	/// or when the updater channel changed.
	/// </summary>
	private static bool TouchesUpdater(InstallRequest request, Dictionary<string, AppAction> actions)
	{
		if (Catalog.Apps.All(app => IsOff(request, app.App)) || Catalog.Apps.Any(app => !app.Velopack && actions[app.App] != AppAction.None))
		{
			return true;
		}
		return request.SavedUpdaterChannel != request.UpdaterChannel;
	}

	private static IReadOnlyList<string> Apply(InstallRequest request, IInstallerHost host, Dictionary<string, AppAction> actions, bool journal)
	{
		string settingsPath = Path.Combine(request.UpdaterDirectory, "updater-settings.json");
		bool allOff = Catalog.Apps.All(app => IsOff(request, app.App));
		bool touchesUpdater = TouchesUpdater(request, actions);
		// The previous settings contents are journaled before the overwrite, so Rollback can put
		// them back.
		if (!allOff && touchesUpdater)
		{
			if (journal)
			{
				Rollback.Record(request.UpdaterDirectory, host, new UndoStep(UndoKind.Settings, settingsPath, host.Read(settingsPath)));
			}
			host.Write(settingsPath, UpdaterSettings(request.UpdaterChannel, request.AppChannels, request.Off));
		}
		// There is one step for the updater plus one per Velopack app with an action. For example,
		// the updater plus two changed apps gives 3.
		int total = (touchesUpdater ? 1 : 0) + Catalog.Apps.Count(app => app.Velopack && actions[app.App] != AppAction.None);
		int done = 0;
		host.Progress(done, total);
		int exitCode = 0;
		if (touchesUpdater)
		{
			string updaterPath = Path.Combine(request.UpdaterDirectory, "OblalorUpdater.exe");
			List<AppChoice> addIns = Catalog.Apps.Where(app => !app.Velopack && !IsOff(request, app.App)).ToList();
			// The add-ins undo step is recorded only when none of the add-ins appear in the
			// Installed map, so an existing install is never rolled back to nothing.
			bool freshAddIns = Catalog.Apps.Where(app => !app.Velopack).All(app => request.Installed?.ContainsKey(app.App) != true);
			if (journal && addIns.Count > 0 && freshAddIns)
			{
				Rollback.Record(request.UpdaterDirectory, host, new UndoStep(UndoKind.AddIns, updaterPath, null));
			}
			host.Log(addIns.Count == 0 ? "Removing Word and Outlook" : "Installing Word and Outlook");
			// --uninstall is used only when every app is off. Otherwise --force reinstalls the
			// add-ins that are kept.
			exitCode = host.Run(updaterPath, allOff ? "--uninstall" : "--force");
			if (exitCode != 0)
			{
				throw new InvalidOperationException($"OblalorUpdater.exe exited {exitCode}");
			}
			done++;
			host.Progress(done, total);
			host.Log(addIns.Count == 0 ? "Word and Outlook were removed" : "Word and Outlook are installed");
		}
		List<string> failures = new List<string>();
		List<string> starts = new List<string>();
		foreach (AppChoice item in Catalog.Apps.Where(app => app.Velopack))
		{
			AppAction appAction = actions[item.App];
			string root = Path.Combine(request.LocalAppData, item.VelopackRoot);
			switch (appAction)
			{
			// An app with no action still has its entry hidden, unless it is off.
			case AppAction.None:
				if (!IsOff(request, item.App))
				{
					HideEntry(item, host);
				}
				continue;
			case AppAction.Remove:
				host.Log("Removing " + item.Display);
				// Progress advances even when the uninstall fails. The folder is deleted only on
				// success, and failures are collected so the remaining apps are still processed.
				exitCode = host.Run(Path.Combine(root, "Update.exe"), "--uninstall --silent");
				done++;
				host.Progress(done, total);
				if (exitCode != 0)
				{
					failures.Add($"{item.Display} uninstall exited {exitCode}");
				}
				else
				{
					host.Log(item.Display + " was removed");
					host.RemoveFolder(root);
				}
				continue;
			}
			if (appAction is AppAction.Install or AppAction.Update)
			{
				string setupPath = Path.Combine(request.UpdaterDirectory, "setups", Catalog.SetupFile(item.App, request.Arch));
				// Only a fresh install journals its root folder for removal; an update leaves
				// nothing to undo.
				if (journal && appAction == AppAction.Install)
				{
					Rollback.Record(request.UpdaterDirectory, host, new UndoStep(UndoKind.App, root, null));
				}
				host.Log(appAction == AppAction.Update ? "Updating " + item.Display : "Installing " + item.Display);
				// A failing setup throws at once, and Run then rolls back through the journal.
				exitCode = host.Run(setupPath, "--silent");
				if (exitCode != 0)
				{
					throw new InvalidOperationException($"{setupPath} exited {exitCode}");
				}
			}
			else
			{
				host.Log("Switching " + item.Display + " to " + ChannelFor(request, item.App));
			}
			// Install, Update and Retarget all reach this point and write the app's channel.
			string scSettingsPath = Path.Combine(root, "sc-settings.json");
			host.Write(scSettingsPath, ScSettings(ChannelFor(request, item.App)));
			done++;
			host.Progress(done, total);
			host.Log(appAction == AppAction.Update ? item.Display + " is updated" : item.Display + " is installed");
			HideEntry(item, host);
			// Only installed or updated apps that StartsAfterInstall are queued. Run starts them
			// after the journal is cleared.
			if (item.StartsAfterInstall && appAction is AppAction.Install or AppAction.Update)
			{
				starts.Add(Path.Combine(root, "current", item.Exe));
			}
		}
		if (failures.Count > 0)
		{
			// All uninstall failures are reported together, one per line.
			throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
		}
		return starts;
	}

	public static void HideVelopackEntries(InstallRequest request, IInstallerHost host)
	{
		foreach (AppChoice app in Catalog.Apps.Where(app => app.Velopack && !IsOff(request, app.App)))
		{
			HideEntry(app, host);
		}
	}

	/// <summary>
	/// Failures are logged and swallowed, so hiding an entry never stops setup.
	/// </summary>
	private static void HideEntry(AppChoice app, IInstallerHost host)
	{
		try
		{
			host.Log(host.HideUninstallEntry(app.VelopackRoot) ? "Hid " + app.Display + "'s own entry in Installed apps" : app.Display + " has no entry in Installed apps to hide");
		}
		catch (Exception ex)
		{
			host.Log("Couldn't hide " + app.Display + "'s own entry in Installed apps: " + ex.Message);
		}
	}

	/// <summary>
	/// A null Pre means the version had no numeric pre-release suffix.
	/// </summary>
	private readonly record struct VersionParts(int[] Parts, int? Pre);

	/// <summary>
	/// Removing is true when the line stands for removing that item.
	/// </summary>
	public sealed record ProgressLine(string Name, bool Removing);
}
