/*
 * Resolves the app's data root, which defaults to a BotPane folder under the roaming
 * application-data directory, and derives the settings, secrets, session, log and media paths from
 * it.
 */
namespace BotPane.Core.Storage;

public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BotPane");
        // Only the root and logs folders are created here; the media folder is left for its users
        // to create.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDirectory);
    }

    public string Root { get; }

    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string SecretsFile => Path.Combine(Root, "secrets.json");

    public string TelegramSessionFile => Path.Combine(Root, "telegram.session");

    public string LogsDirectory => Path.Combine(Root, "logs");

    public string MediaDirectory => Path.Combine(Root, "media");
}
