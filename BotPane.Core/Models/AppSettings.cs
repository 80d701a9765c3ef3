/*
 * Holds the user's preferences as a mutable object whose property initializers supply the
 * defaults, and exposes ClampedScale as the message scale to render with.
 */
namespace BotPane.Core.Models;

public sealed class AppSettings
{
    public string Theme { get; set; } = "Violet";

    public string Appearance { get; set; } = "Dark";

    public string AccessLevel { get; set; } = "full";

    public bool StartWithWindows { get; set; }

    public long SelectedChatId { get; set; }

    public string SelectedChatTitle { get; set; } = string.Empty;

    public long TelegramUserId { get; set; }

    public double MessageScale { get; set; } = 1.0;

    public bool ShowUnreadInTray { get; set; } = true;

    public bool PauseOtherAudio { get; set; }

    public bool AutoReadMessages { get; set; }

    public double ClampedScale
    {
        get
        {
            // Older data could hold a stale 0 here; fall back to 100% rather
            // than rendering the window as a zero-sized speck.
            var scale = MessageScale is < 0.8 or > 1.6 ? 1.0 : MessageScale;
            return Math.Clamp(scale, 0.8, 1.6);
        }
    }

    public string AgentEndpoint { get; set; } = "https://api.openai.com/v1";

    public string AgentModel { get; set; } = "gpt-4o-mini";

    public string? ReadAloudVoice { get; set; } = string.Empty;

    public string? UpdateFeedUrl { get; set; }

    public int WindowWidth { get; set; } = 365;

    public int WindowHeight { get; set; } = 420;
}
