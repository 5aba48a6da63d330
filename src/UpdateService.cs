using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;

namespace Zaldalia;

/// <summary>
/// Asks the web app for the latest release and offers its download when it is newer than the
/// running version.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Version _currentVersion =
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    private sealed record LatestRelease(string? Version, string? Url);

    /// <summary>Returns at once; says nothing unless a newer version exists.</summary>
    public void CheckOnLaunch() => _ = CheckAsync(userRequested: false);

    /// <summary>Also tells the user when the app is up to date and when the check failed.</summary>
    public void CheckAtUserRequest() => _ = CheckAsync(userRequested: true);

    private async Task CheckAsync(bool userRequested)
    {
        LatestRelease? latest;
        Version? latestVersion = null;
        try
        {
            latest = await _client.GetFromJsonAsync<LatestRelease>(ZaldaliaUrls.LatestRelease, _cancellation.Token);
            if (latest == null || !System.Version.TryParse(latest.Version, out latestVersion))
                throw new InvalidOperationException("The latest release answer carries no valid version");
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            return;  // disposed on exit
        }
        catch (Exception ex)
        {
            Logger.Error("Update check failed", ex);
            if (userRequested)
                ShowMessage(Localization.UpdateCheckFailedMessage, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The assembly version has four parts; a missing part of the release's counts as 0, so
        // "1.0.0" equals the running 1.0.0.0 instead of sorting below it.
        var normalized = new Version(latestVersion.Major, latestVersion.Minor,
            Math.Max(latestVersion.Build, 0), Math.Max(latestVersion.Revision, 0));
        if (normalized <= _currentVersion)
        {
            Logger.Info($"No update: latest {latest.Version}, running {_currentVersion}");
            if (userRequested)
                ShowMessage(Localization.UpToDateMessage(_currentVersion.ToString(3)), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Logger.Info($"Update available: {latest.Version}");
        if (ShowMessage(Localization.UpdateAvailableMessage(latest.Version!), MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes)
            OpenDownload(latest.Url);
    }

    private static MessageBoxResult ShowMessage(string message, MessageBoxButton buttons, MessageBoxImage image) =>
        Application.Current.Dispatcher.Invoke(() =>
            MessageBox.Show(message, Localization.UpdatesTitle, buttons, image));

    // Opened like the sidebar's links: only http and https, in the default browser.
    private static void OpenDownload(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Logger.Warn("The latest release has no usable download address: " + url);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to open the download page: " + url, ex);
        }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        _client.Dispose();
    }
}
