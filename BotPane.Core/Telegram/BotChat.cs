namespace BotPane.Core.Telegram;

public sealed record BotChat(long Id, long AccessHash, string Title, int Unread);
