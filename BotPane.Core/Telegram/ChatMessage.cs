/*
 * Immutable value record for one chat message; media, inline actions and code fields default to
 * null.
 */
namespace BotPane.Core.Telegram;

public sealed record ChatMessage(
    long Id,
    bool IsOutgoing,
    string Text,
    DateTimeOffset Date,
    ChatMedia? Media = null,
    IReadOnlyList<InlineAction>? Actions = null,
    string? CodeLanguage = null,
    string? CodeSource = null);
