using System.Net.Http.Json;
using BotPane.Core.Storage;

namespace BotPane.Core.Updates;

/// <summary>
/// DownloadUrl is absolute; a relative address in the feed is resolved against the feed's own.
/// </summary>
public sealed record UpdateInfo(Version Version, string? Notes, Uri DownloadUrl)
{
    public string DisplayVersion => Version.ToString();
}

/// <summary>
/// Reads the update feed, a JSON document {version, notes, url}, and downloads the installer. Errors
/// propagate to the caller.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultFeed = "https://store.example/botpane/update.json";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Returns the feed's update only when its version is newer than current; otherwise null.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(Version current, string? feedUrl)
    {
        var feed = new Uri(string.IsNullOrWhiteSpace(feedUrl) ? DefaultFeed : feedUrl);
        var entry = await Http.GetFromJsonAsync<FeedEntry>(feed, JsonStore.Options)
            ?? throw new InvalidOperationException("The update feed is empty.");
        var version = Version.Parse(entry.Version ?? throw new InvalidOperationException("The update feed names no version."));
        var url = entry.Url ?? throw new InvalidOperationException("The update feed names no download.");
        return version > current ? new UpdateInfo(version, entry.Notes, new Uri(feed, url)) : null;
    }

    /// <summary>
    /// Saves the installer in a temporary folder, reporting progress from 0 to 1, and returns its path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress)
    {
        using var response = await Http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var directory = Path.Combine(Path.GetTempPath(), "BotPane-update", update.DisplayVersion);
        Directory.CreateDirectory(directory);
        var name = Path.GetFileName(update.DownloadUrl.LocalPath);
        var path = Path.Combine(directory, string.IsNullOrEmpty(name) ? "BotPane-setup.exe" : name);
        var total = response.Content.Headers.ContentLength;
        progress.Report(0);
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                written += read;
                if (total > 0)
                {
                    progress.Report((double)written / total.Value);
                }
            }
        }

        progress.Report(1);
        return path;
    }

    sealed record FeedEntry(string? Version, string? Notes, string? Url);
}
