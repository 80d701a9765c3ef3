using BotPane.Core.Licensing;
using BotPane.Core.Storage;

namespace BotPane.Core.Tests;

[Collection("stand-in server")]
public sealed class LicenceServiceTests(StandInServerFixture server) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh GUID folder and never
    /// sees another test's licence file.
    /// </summary>
    readonly AppPaths _paths = new(Path.Combine(Path.GetTempPath(), "botpane-tests", Guid.NewGuid().ToString("N")));

    string LicenceFile => Path.Combine(_paths.Root, "licence.json");

    public void Dispose() => Directory.Delete(_paths.Root, recursive: true);

    [Fact]
    public void AFreshStartIsATrialOfFourteenDaysThatPermitsWork()
    {
        var state = new LicenceService(_paths, server.Address + "licence").Status();

        Assert.Equal(LicenceStateKind.Trial, state.Kind);
        Assert.True(state.PermitsWork);
        // Rounding absorbs the time between the trial being written and this check; for example,
        // 13.9999 days rounds to 14.
        Assert.Equal(14, Math.Round((state.ExpiresAt!.Value - DateTimeOffset.UtcNow).TotalDays));
        Assert.True(File.Exists(LicenceFile));
    }

    [Fact]
    public void ATrialStartedFifteenDaysAgoIsTheFreeTier()
    {
        // With no key, a trial start 15 days back lies past the 14-day trial, so the state drops
        // to the free tier.
        JsonStore.Save(LicenceFile, new { TrialStartedAt = DateTimeOffset.UtcNow.AddDays(-15) });

        var state = new LicenceService(_paths, server.Address + "licence").Status();

        Assert.Equal(LicenceStateKind.Free, state.Kind);
        Assert.True(state.IsFreeTier);
    }

    /// <summary>
    /// Five days ahead is Active, three days past is still in grace, and eight days past is
    /// Expired, so the grace period ends between three and eight days after ExpiresAt.
    /// </summary>
    [Theory]
    [InlineData(5, LicenceStateKind.Active)]
    [InlineData(-3, LicenceStateKind.GracePeriod)]
    [InlineData(-8, LicenceStateKind.Expired)]
    public void AKeyFollowsTheServersLastAnswerWithAGracePeriod(int expiresInDays, LicenceStateKind expected)
    {
        JsonStore.Save(LicenceFile, new { Key = "K-1", Status = "active", ExpiresAt = DateTimeOffset.UtcNow.AddDays(expiresInDays) });

        Assert.Equal(expected, new LicenceService(_paths, server.Address + "licence").Status().Kind);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerIsAnErrorAndStoresNoKey()
    {
        var licence = new LicenceService(_paths, server.Address + "licence");

        var state = await licence.ActivateAsync("K-1");

        Assert.Equal(LicenceStateKind.Error, state.Kind);
        Assert.Equal("The stand-in licence server refuses every activate request.", state.Message);
        Assert.Null(licence.StoredKey);
        // The refused activation leaves the untouched licence file in its fresh-trial state.
        Assert.Equal(LicenceStateKind.Trial, licence.Status().Kind);
    }

    [Fact]
    public async Task AnUnreachableServerGivesAnError()
    {
        // Nothing listens on port 1 of loopback, so the connection fails before any HTTP answer.
        var state = await new LicenceService(_paths, "http://127.0.0.1:1/").ActivateAsync("K-1");

        Assert.Equal(LicenceStateKind.Error, state.Kind);
        Assert.False(string.IsNullOrEmpty(state.Message));
    }

    [Fact]
    public async Task RefreshKeepsTheLastAnswerAndARefusedDeactivateThrowsAndKeepsTheKey()
    {
        var expires = DateTimeOffset.UtcNow.AddDays(30);
        JsonStore.Save(LicenceFile, new { Key = "K-1", Status = "active", ExpiresAt = expires });
        var licence = new LicenceService(_paths, server.Address + "licence");

        Assert.Equal(LicenceStateKind.Active, (await licence.RefreshAsync()).Kind);
        await Assert.ThrowsAsync<InvalidOperationException>(licence.DeactivateAsync);

        Assert.Equal("K-1", licence.StoredKey);
    }

    [Fact]
    public void TheDeviceIdIsStable()
    {
        var first = new LicenceService(_paths).DeviceId;

        // A different root gives the same id, so the id does not come from the app folder.
        Assert.Equal(first, new LicenceService(new AppPaths(_paths.Root + "-other")).DeviceId);
        Assert.Matches("^[0-9A-F]{5}(-[0-9A-F]{5}){3}$", first);
        // This second root lies outside _paths.Root, so Dispose would not remove it.
        Directory.Delete(_paths.Root + "-other", recursive: true);
    }
}
