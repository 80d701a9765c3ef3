/*
 * Checks UpdateService against feed files written into the folder served by the shared server
 * fixture, which is provided through the xUnit collection. A newer version yields an update with
 * notes and an absolute download URL, and an equal or older version yields null. A feed that is
 * not valid JSON throws. A download writes the same bytes as the served installer and reports
 * progress from 0 to 1.
 */
using BotPane.Core.Updates;

namespace BotPane.Core.Tests;

[Collection("stand-in server")]
public sealed class UpdateServiceTests(StandInServerFixture server)
{
    /// <summary>
    /// Writes the feed into the served folder and returns its URL under feed/.
    /// </summary>
    string Feed(string name, string json)
    {
        File.WriteAllText(Path.Combine(server.FeedDirectory, name), json);
        return server.Address + "feed/" + name;
    }

    [Fact]
    public async Task ANewerFeedGivesItsVersionNotesAndDownload()
    {
        var feed = Feed("newer.json", """{ "version": "1.2.0", "notes": "Faster", "url": "setup-1.2.0.exe" }""");

        var update = await new UpdateService().CheckAsync(new Version(1, 0, 0), feed);

        Assert.Equal(("1.2.0", "Faster"), (update!.DisplayVersion, update.Notes));
        // The feed's relative url resolves against the feed's own address.
        Assert.Equal(server.Address + "feed/setup-1.2.0.exe", update.DownloadUrl.ToString());
    }

    [Theory]
    [InlineData("1.0.0")]
    [InlineData("0.9.5")]
    public async Task AnEqualOrOlderFeedGivesNothing(string version)
    {
        var feed = Feed($"v{version}.json", $$"""{ "version": "{{version}}", "url": "setup.exe" }""");

        // Both an equal version and an older one against 1.0.0 give null.
        Assert.Null(await new UpdateService().CheckAsync(new Version(1, 0, 0), feed));
    }

    [Fact]
    public async Task ABrokenFeedThrows()
    {
        var feed = Feed("broken.json", "<html>not a feed</html>");

        await Assert.ThrowsAnyAsync<Exception>(() => new UpdateService().CheckAsync(new Version(1, 0, 0), feed));
    }

    [Fact]
    public async Task DownloadWritesTheInstallerAndReportsProgress()
    {
        // The test expects at least one progress report strictly between 0 and 1 while these bytes
        // download.
        var installer = new byte[300_000];
        Random.Shared.NextBytes(installer);
        File.WriteAllBytes(Path.Combine(server.FeedDirectory, "setup-2.0.0.exe"), installer);
        var update = await new UpdateService().CheckAsync(new Version(1, 0, 0),
            Feed("download.json", """{ "version": "2.0.0", "url": "setup-2.0.0.exe" }"""));
        var reports = new List<double>();

        // A fresh UpdateService instance is used for the download, separate from the one that ran
        // the check.
        var path = await new UpdateService().DownloadAsync(update!, new SynchronousProgress(reports.Add));

        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(0, reports[0]);
        Assert.Equal(1, reports[^1]);
        Assert.Contains(reports, value => value is > 0 and < 1);
    }

    /// <summary>
    /// Reports inline, unlike Progress&lt;T&gt;, which posts through the captured synchronization
    /// context and may deliver values after DownloadAsync has returned.
    /// </summary>
    sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
