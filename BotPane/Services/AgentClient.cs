using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BotPane.Core.Storage;

namespace BotPane.Services;

/// <summary>
/// The /ask agent: an OpenAI-style chat completion endpoint. The API key is kept in secrets.json,
/// protected for this Windows user (DPAPI).
/// </summary>
public static class AgentClient
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    static string SecretsFile => AppServices.Current.Paths.SecretsFile;

    /// <summary>
    /// Null when no key is stored or it cannot be unprotected for this user.
    /// </summary>
    public static string? LoadKey()
    {
        var stored = JsonStore.Load(SecretsFile, () => new Secrets()).AgentKey;
        if (stored is null)
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public static void SaveKey(string key) => JsonStore.Save(SecretsFile, new Secrets
    {
        AgentKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser))
    });

    public static void ClearKey() => JsonStore.Save(SecretsFile, new Secrets());

    /// <summary>
    /// Posts the prompt to {endpoint}/chat/completions and returns the reply text; an HTTP error
    /// throws with the server's message.
    /// </summary>
    public static async Task<string> AskAsync(string endpoint, string model, string key, string prompt)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(new { model, messages = new[] { new { role = "user", content = prompt } } })
        };
        if (!string.IsNullOrWhiteSpace(key))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }

        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        JsonNode? json = null;
        try
        {
            json = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            // Not JSON: the body itself is reported below.
        }

        if (!response.IsSuccessStatusCode)
        {
            var message = json?["error"]?["message"]?.ToString() ?? json?["error"]?.ToString() ?? body;
            throw new HttpRequestException($"The agent answered {(int)response.StatusCode}: {message}");
        }

        return json?["choices"]?[0]?["message"]?["content"]?.ToString()
            ?? throw new InvalidOperationException("The agent's answer has no reply text.");
    }

    sealed class Secrets
    {
        public string? AgentKey { get; set; }
    }
}
