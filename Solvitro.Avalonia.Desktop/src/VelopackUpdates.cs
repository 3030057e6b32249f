using Solvitro.Avalonia.Platform;
using Velopack;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Fills <see cref="AppUpdates"/> from Velopack when the app runs from a Velopack install and an
/// update feed is named in <c>SOLVITRO_UPDATE_URL</c>; otherwise updating stays off and nothing
/// touches the network.
/// </summary>
internal static class VelopackUpdates
{
	const string FeedVariable = "SOLVITRO_UPDATE_URL";

	public static void Install()
	{
		var feed = Environment.GetEnvironmentVariable(FeedVariable);
		if (string.IsNullOrWhiteSpace(feed))
			return;
		UpdateManager manager;
		try
		{
			manager = new UpdateManager(feed);
			if (!manager.IsInstalled)
				return; // a dev run or an unpackaged build
		}
		catch (Exception)
		{
			return;
		}
		AppUpdates.IsConfigured = true;
		AppUpdates.TryDownloadAsync = ct => DownloadAsync(manager, ct);
	}

	/// <summary>Checks the feed and downloads a newer release; null when there is none.</summary>
	static async Task<PendingUpdate?> DownloadAsync(UpdateManager manager, CancellationToken ct)
	{
		var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
		if (update is null)
			return null;
		await manager.DownloadUpdatesAsync(update, null, ct).ConfigureAwait(false);
		var release = update.TargetFullRelease;
		return new PendingUpdate(
			release.Version.ToString(),
			restart => manager.WaitExitThenApplyUpdates(release, silent: true, restart: restart));
	}
}
