using System.Reflection;

namespace BotPane.Core.Telegram;

/// <summary>
/// The Telegram API id and hash that this build was made with (assembly metadata).
/// </summary>
public static class TelegramCredentials
{
    public static string ApiId { get; } = Metadata("TelegramApiId");

    public static string ApiHash { get; } = Metadata("TelegramApiHash");

    /// <summary>
    /// True when the id is a positive number and the hash is not blank.
    /// </summary>
    public static bool IsConfigured => long.TryParse(ApiId, out var id) && id > 0 && !string.IsNullOrWhiteSpace(ApiHash);

    static string Metadata(string key) =>
        typeof(TelegramCredentials).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value ?? string.Empty;
}
