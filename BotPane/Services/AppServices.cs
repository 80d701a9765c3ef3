using BotPane.Core.Licensing;
using BotPane.Core.Models;
using BotPane.Core.Storage;
using BotPane.Core.Telegram;
using BotPane.Core.Updates;

namespace BotPane.Services;

/// <summary>
/// The app's shared services, created once for the process.
/// </summary>
public sealed class AppServices
{
    AppServices()
    {
        Paths = new AppPaths();
        Telegram = new TelegramService(Paths);
        Licence = new LicenceService(Paths);
    }

    public static AppServices Current { get; } = new();

    public AppPaths Paths { get; }

    public AppSettings Settings { get; private set; } = new();

    public TelegramService Telegram { get; }

    public LicenceService Licence { get; }

    public UpdateService Updates { get; } = new();

    /// <summary>
    /// Reads settings.json and hands the saved Telegram user id to the Telegram service.
    /// </summary>
    public void Load()
    {
        Settings = JsonStore.Load(Paths.SettingsFile, () => new AppSettings());
        Telegram.KnownUserId = Settings.TelegramUserId;
    }

    public void Save() => JsonStore.Save(Paths.SettingsFile, Settings);

    /// <summary>
    /// A notification from the tray icon; nothing is shown while there is no tray.
    /// </summary>
    public void ShowNotice(string title, string message) => App.Tray?.ShowNotice(title, message);
}
