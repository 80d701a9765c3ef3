using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BotPane.Core.Storage;

namespace BotPane.Core.Licensing;

/// <summary>
/// A 14-day trial from first use, then the free tier; with a key, the licence server's last answer:
/// Active until its expiry, then a 7-day grace period, then Expired. State lives in licence.json
/// under the app's root; Status() never goes to the network.
/// </summary>
public sealed class LicenceService
{
    public const string DefaultServer = "https://store.example/api/licence/";
    static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
    static readonly TimeSpan GraceLength = TimeSpan.FromDays(7);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    readonly string _file;
    readonly Uri _server;

    public LicenceService(AppPaths paths, string server = DefaultServer)
    {
        _file = Path.Combine(paths.Root, "licence.json");
        _server = new Uri(server.EndsWith('/') ? server : server + "/");
    }

    /// <summary>
    /// Derived from this PC and Windows user, so it is the same on every start and nothing is stored.
    /// </summary>
    public string DeviceId
    {
        get
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"BotPane|{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}"));
            return string.Join("-", Convert.ToHexString(hash, 0, 10).Chunk(5).Select(part => new string(part)));
        }
    }

    public string? StoredKey => Load().Key;

    public LicenceState Status()
    {
        var data = Load();
        var now = DateTimeOffset.UtcNow;
        if (data.Key is null)
        {
            if (data.TrialStartedAt is null)
            {
                data.TrialStartedAt = now;
                JsonStore.Save(_file, data);
            }

            var trialEnd = data.TrialStartedAt.Value + TrialLength;
            return now < trialEnd
                ? new LicenceState(LicenceStateKind.Trial, "Trial", $"{Math.Ceiling((trialEnd - now).TotalDays)} days left", trialEnd)
                : new LicenceState(LicenceStateKind.Free, "Free version", "The trial has ended.", trialEnd);
        }

        if (data.Status == "revoked")
        {
            return new LicenceState(LicenceStateKind.Revoked, "Revoked");
        }

        // A licence without an expiry date does not run out.
        return data.ExpiresAt is not { } expires || now <= expires
            ? new LicenceState(LicenceStateKind.Active, "Active", null, data.ExpiresAt)
            : now <= expires + GraceLength
                ? new LicenceState(LicenceStateKind.GracePeriod, "Grace period", null, expires + GraceLength)
                : new LicenceState(LicenceStateKind.Expired, "Expired", null, expires);
    }

    /// <summary>
    /// A refusal or an unreachable server returns an Error state with the message and stores nothing.
    /// </summary>
    public async Task<LicenceState> ActivateAsync(string key)
    {
        try
        {
            var answer = await PostAsync("activate", key);
            var data = Load();
            data.Key = key;
            data.Status = answer.Status;
            data.ExpiresAt = answer.ExpiresAt;
            JsonStore.Save(_file, data);
            return Status();
        }
        catch (Exception ex) when (Unanswered(ex))
        {
            return new LicenceState(LicenceStateKind.Error, "Error", ex.Message);
        }
    }

    /// <summary>
    /// Asks the server again; when it refuses or cannot be reached, the last answer stays.
    /// </summary>
    public async Task<LicenceState> RefreshAsync()
    {
        var data = Load();
        if (data.Key is null)
        {
            return Status();
        }

        try
        {
            var answer = await PostAsync("validate", data.Key);
            data.Status = answer.Status;
            data.ExpiresAt = answer.ExpiresAt;
            JsonStore.Save(_file, data);
        }
        catch (Exception ex) when (Unanswered(ex))
        {
            // Offline or refused: keep the last answer.
        }

        return Status();
    }

    /// <summary>
    /// Frees this PC's seat; throws and keeps the key when the server refuses or cannot be reached.
    /// </summary>
    public async Task DeactivateAsync()
    {
        var data = Load();
        if (data.Key is null)
        {
            return;
        }

        await PostAsync("deactivate", data.Key);
        data.Key = null;
        data.Status = null;
        data.ExpiresAt = null;
        JsonStore.Save(_file, data);
    }

    async Task<ServerAnswer> PostAsync(string action, string key)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(_server, action), new { key, deviceId = DeviceId }, JsonStore.Options);
        if (!response.IsSuccessStatusCode)
        {
            ServerAnswer? refusal = null;
            try
            {
                refusal = await response.Content.ReadFromJsonAsync<ServerAnswer>(JsonStore.Options);
            }
            catch (JsonException)
            {
                // A body that is not JSON leaves only the status code to report.
            }

            throw new InvalidOperationException(refusal?.Error ?? $"The licence server answered {(int)response.StatusCode}.");
        }

        return await response.Content.ReadFromJsonAsync<ServerAnswer>(JsonStore.Options)
            ?? throw new InvalidOperationException("The licence server gave an empty answer.");
    }

    /// <summary>The server was unreachable, timed out, refused or gave no readable answer.</summary>
    static bool Unanswered(Exception ex) => ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException;

    LicenceData Load() => JsonStore.Load(_file, () => new LicenceData());

    sealed class LicenceData
    {
        public DateTimeOffset? TrialStartedAt { get; set; }
        public string? Key { get; set; }
        public string? Status { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
    }

    sealed record ServerAnswer(string? Status, DateTimeOffset? ExpiresAt, string? Error);
}
