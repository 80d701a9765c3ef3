/*
 * Wraps a single WTelegram client to sign in to Telegram, either by QR code or through a
 * step-by-step phone, code and password flow, or to resume a saved session. Once signed in, it
 * lists the account's bot chats, reshapes their recent messages for display, and sends messages,
 * files, reactions and button callbacks. Whichever of ResumeAsync, SignInWithQrAsync or
 * SignInStepAsync runs first creates the client, and the later calls reuse it; the chat operations
 * throw until one exists. Incoming updates are throttled into a payload-free Updated event, and
 * the session file can be copied to a backup and restored from it. Diagnostics are appended to a
 * local log file.
 */
using BotPane.Core.Storage;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using TL;
using WTelegram;

namespace BotPane.Core.Telegram;

public sealed class TelegramService : IDisposable
{
    private readonly AppPaths _paths;
    private Client? _client;
    /// <summary>
    /// Set by SignInWithQrAsync and read by WaitForPassword when the client asks for a two-step
    /// password; while it is null the client is given no password.
    /// </summary>
    private Func<Task<string?>>? _passwordProvider;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Starting at MinValue guarantees that the first update always passes the one-second throttle
    /// in OnUpdates.
    /// </summary>
    private DateTime _lastUpdate = DateTime.MinValue;

    public TelegramService(AppPaths paths)
    {
        _paths = paths;
    }

    public bool IsSignedIn => _client?.User is not null;

    /// <summary>
    /// Returns 0 while no client exists.
    /// </summary>
    public long UserId => _client?.UserId ?? 0;

    public string DisplayName
    {
        get
        {
            var user = _client?.User;
            if (user is null)
            {
                return string.Empty;
            }

            // Unlike DisplayNameOf, this adds no "@": a blank first name with the username "sam"
            // gives "sam", and with no username the result is "Telegram".
            return string.IsNullOrWhiteSpace(user.first_name)
                ? user.MainUsername ?? "Telegram"
                : user.first_name;
        }
    }

    /// <summary>
    /// Carries no data, so handlers must reload whatever they show, for example through
    /// LoadChatsAsync or LoadHistoryAsync.
    /// </summary>
    public event Action? Updated;

    public string SessionFile
    {
        get { return Path.Combine(_paths.Root, "telegram.session"); }
    }

    /// <summary>
    /// A copy named "telegram.session.good", which BackupSession writes and RestoreSessionBackup
    /// reads.
    /// </summary>
    string SessionBackup
    {
        get { return SessionFile + ".good"; }
    }

    public bool HasSession
    {
        get { return File.Exists(SessionFile); }
    }

    /// <summary>
    /// Read by the config callback in NewClient, where a value of 0 or less is handed to the client
    /// as null.
    /// </summary>
    public long KnownUserId { get; set; }

    /// <summary>
    /// Replaces the current session file with the backup copy. It returns false when there is no
    /// backup or when any step throws; the failure is logged and not rethrown.
    /// </summary>
    public bool RestoreSessionBackup()
    {
        try
        {
            if (!File.Exists(SessionBackup))
            {
                return false;
            }

            if (File.Exists(SessionFile))
            {
                File.Delete(SessionFile);
            }

            File.Copy(SessionBackup, SessionFile);
            Log($"session restored from backup bytes={new FileInfo(SessionFile).Length}");
            return true;
        }
        catch (Exception ex)
        {
            Log($"session restore failed: {ex.Message}");
            return false;
        }
    }

    public string? LastResumeError { get; private set; }

    /// <summary>
    /// Throws InvalidOperationException when no API credentials are configured. An IOException is
    /// retried while tries is 0 to 19, sleeping 150 ms each time, so the 21st failure escapes after
    /// about 3 s of blocking the calling thread.
    /// </summary>
    Client CreateClient()
    {
        if (!TelegramCredentials.IsConfigured)
        {
            throw new InvalidOperationException("Telegram API credentials are missing from this build.");
        }

        // the session file may still be held briefly
        for (var tries = 0; ; tries++)
        {
            try
            {
                return NewClient();
            }
            catch (IOException) when (tries < 20)
            {
                Thread.Sleep(150);
            }
        }
    }

    Client NewClient()
    {
        // WTelegram asks this callback for each config value by name, and every name not listed
        // here gets null.
        return new Client(what => what switch
        {
            "api_id" => TelegramCredentials.ApiId,
            "api_hash" => TelegramCredentials.ApiHash,
            "session_pathname" => SessionFile,
            "device_model" => "BotPane for Windows",
            "system_version" => Environment.OSVersion.VersionString,
            "app_version" => VersionInfo.Display,
            "lang_code" => "en",
            "user_id" => KnownUserId > 0 ? KnownUserId.ToString() : null,
            "password" => WaitForPassword(),
            _ => null
        });
    }

    /// <summary>
    /// The config callback is synchronous, so this blocks the asking thread until the async
    /// provider completes; it returns null when no provider has been set.
    /// </summary>
    string? WaitForPassword()
    {
        var provider = _passwordProvider;
        return provider?.Invoke().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns true only when LoginUserIfNeeded yields a user. A login failure is stored in
    /// LastResumeError and logged, but CreateClient runs before the try, so an exception from
    /// creating the client reaches the caller.
    /// </summary>
    public async Task<bool> ResumeAsync()
    {
        // Without credentials the authorized session is useless (there is no API id),
        // so staying at the welcome screen is the right state rather than an error.
        if (!TelegramCredentials.IsConfigured)
        {
            return false;
        }

        var client = _client ?? CreateClient();
        _client = client;
        client.OnUpdates += OnUpdates;
        try
        {
            var user = await client.LoginUserIfNeeded().ConfigureAwait(false);
            LastResumeError = null;
            return user is not null;
        }
        catch (Exception ex)
        {
            LastResumeError = ex.Message;
            Log($"resume failed: {ex}");
            return false;
        }
    }

    public async Task SignInWithQrAsync(Action<string> showQr, Func<Task<string?>> passwordProvider, CancellationToken cancellationToken = default)
    {
        // The provider is stored before the client exists, so a password request raised during the
        // QR login can already find it.
        _passwordProvider = passwordProvider;
        var client = _client ?? CreateClient();
        _client = client;
        client.OnUpdates += OnUpdates;
        // The QR login runs on the thread pool, so the blocking WaitForPassword call and the
        // showQr callbacks do not run on the caller's thread.
        await Task.Run(async () =>
        {
            var user = await client.LoginWithQRCode(showQr, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (user is null)
            {
                throw new InvalidOperationException("The QR code expired before it was approved.");
            }
            Log($"signed in as {user.id}; session bytes={SessionLength()}");
        }, cancellationToken).ConfigureAwait(false);
    }

    // A single sign-in step using WTelegram's own state machine: it walks the
    // auth flow and pauses (returning the expected form) whenever input is needed.
    // Driving it step by step reuses one client across phone, code and password.
    public async Task<string?> SignInStepAsync(string? value)
    {
        var client = _client ?? CreateClient();
        _client = client;
        client.OnUpdates += OnUpdates;
        // Login returns the name of the next value it needs; the caller passes the phone number
        // first and then each answer it is asked for.
        var expected = await Task.Run(() => client.Login(value)).ConfigureAwait(false);
        // Once the user is signed in there is nothing left to prompt for.
        return client.User is not null ? null : expected;
    }

    /// <summary>
    /// Builds a map of unread counts from the private dialogs that have unread messages, then turns
    /// every active bot in the returned user list into a BotChat. Chats are ordered by unread
    /// count, highest first, then by title ignoring case, so bots A(0), B(3) and c(0) come out as
    /// B, A, c.
    /// </summary>
    public async Task<IReadOnlyList<BotChat>> LoadChatsAsync()
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        var dialogs = await client.Messages_GetAllDialogs().ConfigureAwait(false);
        var unread = new Dictionary<long, int>();
        foreach (var item in dialogs.Dialogs.OfType<Dialog>())
        {
            if (item.peer is PeerUser user && item.unread_count > 0)
            {
                unread[user.user_id] = item.unread_count;
            }
        }

        return dialogs.users.Values
            .Where(user => user.IsBot && user.IsActive)
            .Select(user => new BotChat(user.id, user.access_hash, DisplayNameOf(user), unread.TryGetValue(user.id, out var count) ? count : 0))
            .OrderByDescending(chat => chat.Unread)
            .ThenBy(chat => chat.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Fetches the newest `limit` messages and returns them oldest first. Entries that are not
    /// plain messages, such as service messages, are skipped. The downloaded counter is shared with
    /// ExtractMedia across the whole batch.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> LoadHistoryAsync(BotChat chat, int limit = 60)
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        var peer = new InputPeerUser(chat.Id, chat.AccessHash);
        var history = await client.Messages_GetHistory(peer, limit: limit).ConfigureAwait(false);
        var downloaded = 0;
        var result = new List<ChatMessage>();
        foreach (var message in history.Messages.OfType<Message>().OrderBy(message => message.id))
        {
            var media = message.media is null ? null : ExtractMedia(client, message, ref downloaded);
            var body = message.message ?? string.Empty;
            // Fenced code blocks travel in the body as markdown; split them out so
            // the UI can render them as their own readable card.
            string? codeText = null;
            string? codeLanguage = null;
            // Only the first fence is extracted. For "Here:\n```py\nprint(1)\n```" the language is
            // "py", the code is "print(1)" and the body becomes "Here:"; a fence without a
            // language tag yields an empty language.
            var fence = Regex.Match(body, "```(\\w*)\\r?\\n([\\s\\S]*?)```");
            if (fence.Success)
            {
                codeLanguage = fence.Groups[1].Value;
                codeText = fence.Groups[2].Value.TrimEnd();
                body = body.Remove(fence.Index, fence.Length).Trim();
            }
            // Inline buttons travel as reply_markup, not body text; bots put
            // links and actions there. Surface them as real buttons so tapping
            // works instead of pasting a URL as text the user cannot see.
            var actions = (InlineActions(message) ?? [])
                .ToList();
            // Bots often put plain links in the body as text. Pull standalone
            // URLs out as buttons too, so a tap opens them instead of sending
            // the raw string back for the bot to misread as a chat message.
            var cleanBody = new List<string>();
            foreach (var rawLine in body.Split('\n'))
            {
                var trimmed = rawLine.Trim();
                if (Regex.IsMatch(trimmed, @"^https?://\S+$"))
                {
                    actions.Add(new InlineAction(trimmed, trimmed, null));
                    continue;
                }
                cleanBody.Add(rawLine);
            }
            body = string.Join("\n", cleanBody).Trim();
            // A message left with no text, media, code or actions is dropped, so the result can be
            // shorter than limit.
            if (!string.IsNullOrWhiteSpace(body) || media is not null || codeText is not null || actions.Count > 0)
            {
                result.Add(new ChatMessage(
                    message.id,
                    message.flags.HasFlag(TL.Message.Flags.out_),
                    body,
                    new DateTimeOffset(message.date.ToLocalTime()),
                    media,
                    actions.Count > 0 ? actions : null,
                    codeLanguage,
                    codeText));
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps only URL and callback buttons, walking rows in order, and ignores every other button
    /// type. It returns null when none are found, which the caller turns into an empty list.
    /// </summary>
    static IReadOnlyList<InlineAction>? InlineActions(TL.Message message)
    {
        if (message.reply_markup is not ReplyInlineMarkup markup)
        {
            return null;
        }

        var actions = new List<InlineAction>();
        foreach (var row in markup.rows)
        {
            foreach (var button in row.buttons)
            {
                switch (button.type)
                {
                    case InlineButtonTypeUrl url:
                        actions.Add(new InlineAction(button.text, url.url, null));
                        break;
                    case InlineButtonTypeCallback callback:
                        actions.Add(new InlineAction(button.text, null, callback.data));
                        break;
                }
            }
        }

        return actions.Count > 0 ? actions : null;
    }

    /// <summary>
    /// data is the callback payload captured in InlineAction, and messageId must fit in an int
    /// because the call takes a 32-bit id.
    /// </summary>
    public async Task AnswerInlineAsync(BotChat chat, long messageId, byte[] data)
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        var peer = new InputPeerUser(chat.Id, chat.AccessHash);
        await client.Messages_GetBotCallbackAnswer(peer, (int)messageId, data).ConfigureAwait(false);
    }

    /// <summary>
    /// Any exception is logged and turned into null, so a failed download drops the media entry for
    /// that message, and the message itself too if nothing else remains.
    /// </summary>
    private ChatMedia? ExtractMedia(Client client, TL.Message message, ref int downloaded)
    {
        try
        {
            if (message.media is MessageMediaPhoto { photo: Photo photo })
            {
                // Picks the PhotoSize with the most bytes and ignores other size variants; when
                // there is none, size is null and is passed on as null.
                var size = photo.sizes.OfType<PhotoSize>().OrderByDescending(item => item.size).FirstOrDefault();
                // Cached files count toward the limit as well, so the 11th photo or file with
                // media in one history call gets a null path even if it is already on disk.
                var path = downloaded < 10 ? DownloadPhoto(client, photo, message.id, size) : null;
                if (path is not null)
                {
                    downloaded++;
                }
                return new ChatMedia(MediaKind.Photo, "Photo", path, size?.size ?? 0);
            }

            if (message.media is MessageMediaDocument { document: Document document })
            {
                var name = document.attributes?.OfType<DocumentAttributeFilename>().FirstOrDefault()?.file_name
                    ?? $"file-{document.id}";
                // Documents marked as voice notes are kept as audio for playback.
                var audio = document.attributes?.OfType<DocumentAttributeAudio>().FirstOrDefault();
                var mime = document.mime_type ?? string.Empty;
                var kind = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? MediaKind.Image
                    : mime == "application/pdf" ? MediaKind.Pdf
                    : audio is not null ? ((audio.flags & DocumentAttributeAudio.Flags.voice) != 0 ? MediaKind.Voice : MediaKind.Audio)
                    : mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? MediaKind.Audio
                    : mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? MediaKind.Video
                    : MediaKind.File;
                string? path = null;
                // 26_214_400 bytes is 25 × 1024 × 1024, or 25 MiB; a larger document is still
                // listed but gets no local path.
                if (downloaded < 10 && document.size <= 26_214_400)
                {
                    path = DownloadDocument(client, document, message.id, name);
                    if (path is not null)
                    {
                        downloaded++;
                    }
                }
                return new ChatMedia(kind, name, path, document.size, audio?.duration ?? 0);
            }
        }
        catch (Exception ex)
        {
            Log($"media download failed for {message.id}: {ex.Message}");
        }

        return null;
    }

    string? DownloadPhoto(Client client, Photo photo, int messageId, PhotoSize? size)
    {
        var directory = Path.Combine(_paths.MediaDirectory, "photos");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{messageId}.jpg");
        // A non-empty file from an earlier run is reused instead of downloading it again. An empty
        // file is recreated, because File.Create truncates it.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return path;
        }

        using var stream = File.Create(path);
        // The download is awaited synchronously because this runs inside the synchronous history
        // loop. A download that writes nothing returns null and leaves an empty file behind.
        client.DownloadFileAsync(photo, stream, size).GetAwaiter().GetResult();
        return new FileInfo(path).Length > 0 ? path : null;
    }

    string? DownloadDocument(Client client, Document document, int messageId, string name)
    {
        var directory = Path.Combine(_paths.MediaDirectory, "files");
        Directory.CreateDirectory(directory);
        // Each invalid file-name character becomes '_', so "a:b.pdf" turns into "a_b.pdf". The
        // message-id prefix keeps identical names from different messages apart.
        var safe = string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        var path = Path.Combine(directory, $"{messageId}_{safe}");
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            return path;
        }

        using var stream = File.Create(path);
        client.DownloadFileAsync(document, stream).GetAwaiter().GetResult();
        return new FileInfo(path).Length > 0 ? path : null;
    }

    public async Task SendMessageAsync(BotChat chat, string text, long replyTo = 0)
    {
        // The connection check comes first, so blank text still throws when there is no client;
        // whitespace-only text is otherwise ignored without sending anything.
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var peer = new InputPeerUser(chat.Id, chat.AccessHash);
        // A replyTo of 0 sends the message without a reply target.
        await client.SendMessageAsync(peer, text.Trim(), null, (int)replyTo, null, default, Client.LinkPreview.BelowText).ConfigureAwait(false);
    }

    public async Task SendReactionAsync(BotChat chat, long messageId, string emoji)
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        var peer = new InputPeerUser(chat.Id, chat.AccessHash);
        await client.Messages_SendReaction(peer, (int)messageId, new Reaction[] { new ReactionEmoji { emoticon = emoji } })
            .ConfigureAwait(false);
    }

    // Uploads a local file and sends it to the bot with an optional caption.
    public async Task SendFileAsync(BotChat chat, string path, string caption, long replyTo = 0)
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        var peer = new InputPeerUser(chat.Id, chat.AccessHash);
        var uploaded = await client.UploadFileAsync(path).ConfigureAwait(false);
        var mime = MimeFor(path);
        // A null caption is sent as an empty string, and the MIME type comes only from the file
        // extension.
        await client.SendMediaAsync(peer, caption ?? string.Empty, uploaded, mime, (int)replyTo).ConfigureAwait(false);
    }

    static string MimeFor(string path)
    {
        // Extensions are lowercased first, so ".JPG" maps to image/jpeg; an unknown or missing
        // extension gives application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".ogg" or ".opus" => "audio/ogg",
            ".wav" => "audio/wav",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream"
        };
    }

    public async Task DeleteMessageAsync(BotChat chat, long messageId)
    {
        var client = _client ?? throw new InvalidOperationException("Telegram is not connected.");
        // revoke: true asks Telegram to remove the message for both sides of the chat.
        await client.Messages_DeleteMessages([(int)messageId], revoke: true).ConfigureAwait(false);
    }

    public async Task MarkReadAsync(BotChat chat)
    {
        try
        {
            // Without a client this returns quietly instead of throwing like the other operations.
            var client = _client;
            if (client is null)
            {
                return;
            }

            var peer = new InputPeerUser(chat.Id, chat.AccessHash);
            await client.ReadHistory(peer).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Marking read is best effort; never interrupt the user for it.
        }
    }

    /// <summary>
    /// Only local state is reset: the server-side authorization stays active, and the .good backup
    /// is left in place, so RestoreSessionBackup can still bring the session back.
    /// </summary>
    public void ResetSession()
    {
        try
        {
            _client?.Dispose();
        }
        catch (Exception)
        {
            // The client might already be unusable; the account state is cleared next.
        }

        _client = null;
        // Windows sometimes still holds the file briefly after disposing the
        // client. Retry briefly before giving up so the reset really
        // returns the app to the login screen.
        for (var tries = 0; tries < 20; tries++)
        {
            try
            {
                if (File.Exists(SessionFile))
                {
                    File.Delete(SessionFile);
                }
                break;
            }
            catch (IOException)
            {
                Thread.Sleep(150);
            }
        }
    }

    // Ends this device's authorization with Telegram rather than only deleting
    // the local session file, so the account does not linger as an active device.
    public async Task SignOutAsync()
    {
        try
        {
            var client = _client;
            if (client is not null)
            {
                // Dispose runs whether or not LogOut succeeds; a failure of either is caught below.
                try { await client.Auth_LogOut().ConfigureAwait(false); }
                finally { client.Dispose(); }
            }
        }
        catch (Exception)
        {
            // Still fall through to clear the local session below.
        }
        finally
        {
            Log($"sign-out; session bytes={SessionLength()}");
            _client = null;
            try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch (IOException) { }
        }
    }

    long SessionLength()
    {
        // Used only for log lines; it gives 0 for a missing file or one whose size cannot be read.
        try { return File.Exists(SessionFile) ? new FileInfo(SessionFile).Length : 0; } catch (Exception) { return 0; }
    }

    void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(_paths.LogsDirectory);
            // Diagnostics stay local; the content is never sent anywhere.
            File.AppendAllText(Path.Combine(_paths.LogsDirectory, "telegram.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Never let logging fail the app.
        }
    }

    /// <summary>
    /// Updates arriving within 1000 ms of the last accepted one are dropped, not deferred. With
    /// arrivals at 0 s, 0.4 s and 1.1 s, Updated fires at 0 s and 1.1 s only. The payload is never
    /// inspected.
    /// </summary>
    private Task OnUpdates(TL.UpdatesBase updates)
    {
        lock (_gate)
        {
            if ((DateTime.UtcNow - _lastUpdate).TotalMilliseconds < 1000)
            {
                return Task.CompletedTask;
            }

            _lastUpdate = DateTime.UtcNow;
        }

        // Invoked after the lock is released, so handlers never run while holding _gate.
        Updated?.Invoke();
        return Task.CompletedTask;
    }

    private static string DisplayNameOf(TL.User user)
    {
        // Joins the non-blank name parts, so first name "Weather" with last name null gives
        // "Weather". With no names, username "wx_bot" gives "@wx_bot", and with neither, the
        // result is "Bot 123" for id 123.
        var name = string.Join(' ', new[] { user.first_name, user.last_name }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return !string.IsNullOrWhiteSpace(user.MainUsername) ? "@" + user.MainUsername : $"Bot {user.id}";
    }

    // Keep a known-good copy of the session while signed in so it can be
    // restored later.
    public void BackupSession()
    {
        try
        {
            if (!File.Exists(SessionFile))
            {
                return;
            }
            // Overwrites any earlier backup; a failure is only logged.
            File.Copy(SessionFile, SessionBackup, overwrite: true);
            Log($"session backup bytes={(File.Exists(SessionBackup) ? new FileInfo(SessionBackup).Length : 0)}");
        }
        catch (Exception ex)
        {
            Log($"session backup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Safe to call more than once. The backup is taken after the client is disposed, and if no
    /// session file exists at that point, no backup is written.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _client?.Dispose();
        _client = null;
        BackupSession();
    }
}
