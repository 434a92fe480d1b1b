using System.Configuration;
using System.Threading.Tasks;
using Velopack;

namespace PelvoTra.Services;

// Looks for a newer release on the feed named by UpdateUrl in App.config and downloads it;
// the download is applied when the program exits, without restarting it.
internal sealed class UpdateService
{
    private UpdateManager? manager;
    // Set on the background thread, read on the UI thread when the window closes.
    private volatile VelopackAsset? downloaded;

    // Called without await from a timer: nothing may escape, and nothing here runs on the UI
    // thread.
    internal async Task CheckInBackgroundAsync()
    {
        try
        {
            await Task.Run(async () =>
            {
                string? url = ConfigurationManager.AppSettings["UpdateUrl"];
                if (string.IsNullOrWhiteSpace(url)) return;

                var updates = new UpdateManager(url!);
                // A copy that Velopack didn't install has nowhere to apply an update to.
                if (!updates.IsInstalled) return;

                var info = await updates.CheckForUpdatesAsync().ConfigureAwait(false);
                if (info == null) return;
                await updates.DownloadUpdatesAsync(info).ConfigureAwait(false);
                manager = updates;
                downloaded = info.TargetFullRelease;
            }).ConfigureAwait(false);
        }
        catch
        {
            // A feed that can't be reached or a failed download just means no update this time.
        }
    }

    internal void ApplyOnExit()
    {
        // Read first: manager is set before it.
        var asset = downloaded;
        if (asset == null || manager == null) return;
        try
        {
            // Velopack's updater waits for this process to end, then installs silently.
            manager.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
        }
        catch
        {
            // The window is closing either way; the update is found again on the next start.
        }
    }
}
