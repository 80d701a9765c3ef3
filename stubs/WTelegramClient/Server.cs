// Stand-in for the Telegram servers behind the WTelegramClient package: their state is one JSON
// file, telegram.server.json, beside the session file, so that a run or a test can seed it and read
// what the app did. The README gives its shape.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WTelegram;

sealed class ServerState
{
    public ServerAccount? Account { get; set; }
    public List<ServerUser> Users { get; set; } = [];
    public List<ServerDialog> Dialogs { get; set; } = [];
    public List<ServerMessage> Messages { get; set; } = [];
    /// <summary>The auth keys of the signed-in sessions; a session whose key is gone is signed out.</summary>
    public List<string> Authorizations { get; set; } = [];
    /// <summary>The code "sent" for a phone sign-in, as Telegram would send it to the account's apps.</summary>
    public string? PendingCode { get; set; }
    public string? LoginToken { get; set; }
    public List<ServerCallback> Callbacks { get; set; } = [];

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    static readonly object Gate = new();

    /// <summary>Loads the file, lets change alter it and writes it back when it changed, under one lock.</summary>
    public static T Update<T>(string path, Func<ServerState, T> change)
    {
        lock (Gate)
        {
            var before = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            var state = before.Length > 0 ? JsonSerializer.Deserialize<ServerState>(before, Json) ?? new() : new();
            var result = change(state);
            var after = JsonSerializer.Serialize(state, Json);
            if (after != before)
            {
                File.WriteAllText(path, after);
            }

            return result;
        }
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Json);
}

sealed class ServerAccount
{
    public long Id { get; set; }
    public string? FirstName { get; set; }
    public string? Username { get; set; }
    public string Phone { get; set; } = string.Empty;
    /// <summary>The two-step password; null when the account has none.</summary>
    public string? Password { get; set; }
}

sealed class ServerUser
{
    public long Id { get; set; }
    public long AccessHash { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Username { get; set; }
    public bool Bot { get; set; }
    public bool Deleted { get; set; }
}

sealed class ServerDialog
{
    public long UserId { get; set; }
    public int UnreadCount { get; set; }
}

sealed class ServerMessage
{
    public int Id { get; set; }
    public long PeerId { get; set; }
    public bool Out { get; set; }
    public DateTimeOffset Date { get; set; }
    public string? Text { get; set; }
    public int ReplyTo { get; set; }
    /// <summary>Rows of inline buttons, each with a url or callback data.</summary>
    public List<List<ServerButton>>? Buttons { get; set; }
    public ServerPhoto? Photo { get; set; }
    public ServerDocument? Document { get; set; }
    public List<string>? Reactions { get; set; }
}

sealed class ServerButton
{
    public string Text { get; set; } = string.Empty;
    public string? Url { get; set; }
    public byte[]? Data { get; set; }
}

sealed class ServerPhoto
{
    public long Id { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public byte[] Bytes { get; set; } = [];
}

sealed class ServerDocument
{
    public long Id { get; set; }
    public string? MimeType { get; set; }
    public string? FileName { get; set; }
    /// <summary>The size Telegram reports; the length of Bytes when absent.</summary>
    public long? Size { get; set; }
    /// <summary>Seconds, for audio; null marks a document without an audio attribute.</summary>
    public int? Duration { get; set; }
    public bool Voice { get; set; }
    public byte[] Bytes { get; set; } = [];
}

sealed class ServerCallback
{
    public long PeerId { get; set; }
    public int MsgId { get; set; }
    public byte[] Data { get; set; } = [];
}

sealed class SessionData
{
    public string? AuthKey { get; set; }
    public long UserId { get; set; }
}
