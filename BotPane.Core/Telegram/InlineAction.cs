namespace BotPane.Core.Telegram;

/// <summary>
/// An inline button: a link when Url is set, otherwise callback Data for the bot.
/// </summary>
public sealed record InlineAction(string Text, string? Url, byte[]? Data);
