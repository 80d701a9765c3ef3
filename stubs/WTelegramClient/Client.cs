// Stand-in for WTelegram.Client of the WTelegramClient package, which is not served here. It has only
// the members that BotPane's TelegramService calls, in the forms it calls them, and talks to the
// stand-in server kept in telegram.server.json beside the session file (see Server.cs).
using System.Security.Cryptography;
using TL;

namespace WTelegram;

public sealed class Client : IDisposable
{
    public enum LinkPreview
    {
        Disabled,
        BelowText
    }

    readonly Func<string, string?> _config;
    readonly string _sessionPath;
    readonly string _serverPath;
    string? _phone;
    bool _codeAccepted;

    /// <summary>
    /// config is asked for each value by name; api_id and api_hash are required.
    /// </summary>
    public Client(Func<string, string?> config)
    {
        _config = config;
        if (!long.TryParse(config("api_id"), out var apiId) || apiId <= 0 || string.IsNullOrWhiteSpace(config("api_hash")))
        {
            throw new ArgumentException("API_ID_INVALID: config gave no api_id or api_hash");
        }

        _sessionPath = Path.GetFullPath(config("session_pathname") ?? "WTelegram.session");
        _serverPath = Path.Combine(Path.GetDirectoryName(_sessionPath)!, "telegram.server.json");
    }

    public User? User { get; private set; }

    public long UserId => User?.id ?? 0;

    public event Func<UpdatesBase, Task>? OnUpdates;

    /// <summary>
    /// Returns the session's user; without a sign-in it walks the phone flow with the answers of
    /// config, and throws when config has no phone_number.
    /// </summary>
    public async Task<User> LoginUserIfNeeded()
    {
        if (ReadSession()?.AuthKey is { } key)
        {
            return Update(server => server.Authorizations.Contains(key)
                ? User = ToUser(server)
                : throw new InvalidOperationException("AUTH_KEY_UNREGISTERED"));
        }

        var expected = await Login(_config("phone_number") ?? throw new InvalidOperationException("Sign-in needs a phone_number"));
        while (expected is not null)
        {
            expected = await Login(_config(expected) ?? throw new InvalidOperationException($"Sign-in needs a {expected}"));
        }

        return User!;
    }

    /// <summary>
    /// One step of the phone sign-in: phone number, then the code written into the server file,
    /// then the two-step password when the account has one. Returns what is needed next, or null
    /// once signed in. A wrong value throws.
    /// </summary>
    public Task<string?> Login(string? loginInfo)
    {
        if (User is not null)
        {
            return Task.FromResult<string?>(null);
        }

        return Task.FromResult(Update<string?>(server =>
        {
            var account = AccountOf(server);
            if (_phone is null)
            {
                if (string.IsNullOrWhiteSpace(loginInfo))
                {
                    return "phone_number";
                }

                if (Digits(loginInfo) != Digits(account.Phone))
                {
                    throw new InvalidOperationException("PHONE_NUMBER_INVALID");
                }

                _phone = loginInfo;
                server.PendingCode = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
                return "verification_code";
            }

            if (!_codeAccepted)
            {
                if (server.PendingCode is null || loginInfo?.Trim() != server.PendingCode)
                {
                    throw new InvalidOperationException("PHONE_CODE_INVALID");
                }

                server.PendingCode = null;
                _codeAccepted = true;
                if (account.Password is not null)
                {
                    return "password";
                }
            }
            else if (loginInfo != account.Password)
            {
                throw new InvalidOperationException("PASSWORD_HASH_INVALID");
            }

            Authorize(server);
            return null;
        }));
    }

    /// <summary>
    /// Shows a tg://login link; the stand-in counts it approved at once, then asks config for the
    /// password when the account has one.
    /// </summary>
    public Task<User?> LoginWithQRCode(Action<string> qrDisplay, CancellationToken cancellationToken = default)
    {
        var token = Update(server =>
        {
            AccountOf(server);
            return server.LoginToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        });
        qrDisplay("tg://login?token=" + token);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<User?>(Update(server =>
        {
            var password = AccountOf(server).Password;
            if (password is not null && _config("password") != password)
            {
                throw new InvalidOperationException("PASSWORD_HASH_INVALID");
            }

            server.LoginToken = null;
            return Authorize(server);
        }));
    }

    public Task<Messages_Dialogs> Messages_GetAllDialogs() => Task.FromResult(Update(server =>
    {
        EnsureAuthorized(server);
        return new Messages_Dialogs
        {
            Dialogs = server.Dialogs.Select(dialog => new Dialog { peer = new PeerUser { user_id = dialog.UserId }, unread_count = dialog.UnreadCount }).ToArray(),
            users = server.Users.ToDictionary(user => user.Id, user => new User
            {
                id = user.Id, access_hash = user.AccessHash, first_name = user.FirstName, last_name = user.LastName,
                username = user.Username, bot = user.Bot, deleted = user.Deleted
            })
        };
    }));

    /// <summary>Newest first, at most limit messages.</summary>
    public Task<Messages_MessagesBase> Messages_GetHistory(InputPeer peer, int limit = 100) => Task.FromResult(Update(server =>
    {
        var userId = PeerOf(server, peer);
        return new Messages_MessagesBase
        {
            Messages = server.Messages.Where(message => message.PeerId == userId).OrderByDescending(message => message.Id)
                .Take(limit).Select(ToMessage).ToArray()
        };
    }));

    /// <summary>
    /// photoSize is ignored, and the whole of the stored bytes is written. The library downloads
    /// the photo size it is given.
    /// </summary>
    public Task DownloadFileAsync(Photo photo, Stream outputStream, PhotoSize? photoSize = null) =>
        Download(outputStream, server => server.Messages.Select(message => message.Photo).FirstOrDefault(stored => stored?.Id == photo.id)?.Bytes);

    public Task DownloadFileAsync(Document document, Stream outputStream) =>
        Download(outputStream, server => server.Messages.Select(message => message.Document).FirstOrDefault(stored => stored?.Id == document.id)?.Bytes);

    /// <summary>
    /// media, entities, schedule_date and preview are ignored, and only the text is stored as an
    /// outgoing message. The library sends all of them to Telegram with the message.
    /// </summary>
    public Task<Message> SendMessageAsync(InputPeer peer, string text, InputMedia? media, int reply_to_msg_id, MessageEntity[]? entities, DateTime schedule_date, LinkPreview preview) =>
        Post(peer, reply_to_msg_id, message => message.Text = text);

    /// <summary>
    /// Reads the whole file into memory and sends nothing yet. The library uploads the file to
    /// Telegram in this call, and SendMediaAsync then only refers to the uploaded file.
    /// </summary>
    public Task<InputFile> UploadFileAsync(string pathname) =>
        Task.FromResult(new InputFile { name = Path.GetFileName(pathname), content = File.ReadAllBytes(pathname) });

    public Task<Message> SendMediaAsync(InputPeer peer, string caption, InputFile mediaFile, string mimeType, int reply_to_msg_id) =>
        Post(peer, reply_to_msg_id, message =>
        {
            message.Text = caption;
            message.Document = new ServerDocument
            {
                Id = RandomNumberGenerator.GetInt32(int.MaxValue), MimeType = mimeType, FileName = mediaFile.name, Bytes = mediaFile.content
            };
        });

    public async Task Messages_SendReaction(InputPeer peer, int msg_id, Reaction[] reaction)
    {
        Update(server =>
        {
            var userId = PeerOf(server, peer);
            var message = server.Messages.FirstOrDefault(message => message.PeerId == userId && message.Id == msg_id)
                ?? throw new InvalidOperationException("MESSAGE_ID_INVALID");
            // Reactions other than ReactionEmoji are dropped here, while Telegram also takes
            // custom emoji reactions.
            return message.Reactions = reaction.OfType<ReactionEmoji>().Select(emoji => emoji.emoticon).ToList();
        });
        await RaiseUpdates();
    }

    /// <summary>
    /// revoke is ignored: matching ids are removed from the server file whatever their peer.
    /// </summary>
    public async Task Messages_DeleteMessages(int[] id, bool revoke = false)
    {
        Update(server =>
        {
            EnsureAuthorized(server);
            return server.Messages.RemoveAll(message => id.Contains(message.Id));
        });
        await RaiseUpdates();
    }

    public Task ReadHistory(InputPeer peer) => Task.FromResult(Update(server =>
    {
        var userId = PeerOf(server, peer);
        foreach (var dialog in server.Dialogs.Where(dialog => dialog.UserId == userId))
        {
            dialog.UnreadCount = 0;
        }

        return true;
    }));

    /// <summary>
    /// Only records the press in the server file's Callbacks and gives no answer back. The
    /// library's call returns the bot's answer to the press.
    /// </summary>
    public async Task Messages_GetBotCallbackAnswer(InputPeer peer, int msg_id, byte[] data)
    {
        Update(server =>
        {
            var userId = PeerOf(server, peer);
            if (!server.Messages.Any(message => message.PeerId == userId && message.Id == msg_id))
            {
                throw new InvalidOperationException("MESSAGE_ID_INVALID");
            }

            server.Callbacks.Add(new ServerCallback { PeerId = userId, MsgId = msg_id, Data = data });
            return true;
        });
        await RaiseUpdates();
    }

    /// <summary>Ends this session's authorization on the server.</summary>
    public Task Auth_LogOut()
    {
        var key = ReadSession()?.AuthKey;
        Update(server => server.Authorizations.Remove(key ?? string.Empty));
        User = null;
        return Task.CompletedTask;
    }

    /// <summary>The stand-in holds no connection or open file, so there is nothing to release.</summary>
    public void Dispose()
    {
    }

    T Update<T>(Func<ServerState, T> change) => ServerState.Update(_serverPath, change);

    async Task<Message> Post(InputPeer peer, int replyTo, Action<ServerMessage> fill)
    {
        var sent = Update(server =>
        {
            var message = new ServerMessage
            {
                Id = server.Messages.Select(message => message.Id).DefaultIfEmpty().Max() + 1,
                PeerId = PeerOf(server, peer), Out = true, Date = DateTimeOffset.UtcNow, ReplyTo = replyTo
            };
            fill(message);
            server.Messages.Add(message);
            return ToMessage(message);
        });
        await RaiseUpdates();
        return sent;
    }

    /// <summary>Writes the stored bytes and flushes them, as a finished download leaves the file complete.</summary>
    async Task Download(Stream outputStream, Func<ServerState, byte[]?> find)
    {
        await outputStream.WriteAsync(Update(server => find(server) ?? throw new InvalidOperationException("FILE_REFERENCE_EXPIRED")));
        await outputStream.FlushAsync();
    }

    /// <summary>
    /// Each change raises one empty UpdatesBase, so handlers learn only that something changed. The
    /// library hands them the actual updates.
    /// </summary>
    async Task RaiseUpdates()
    {
        if (OnUpdates is { } handler)
        {
            await handler(new UpdatesBase());
        }
    }

    SessionData? ReadSession()
    {
        try
        {
            return File.Exists(_sessionPath) ? ServerState.Deserialize<SessionData>(File.ReadAllText(_sessionPath)) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    User Authorize(ServerState server)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        server.Authorizations.Add(key);
        File.WriteAllText(_sessionPath, ServerState.Serialize(new SessionData { AuthKey = key, UserId = AccountOf(server).Id }));
        return User = ToUser(server);
    }

    void EnsureAuthorized(ServerState server)
    {
        if (User is null || ReadSession()?.AuthKey is not { } key || !server.Authorizations.Contains(key))
        {
            throw new InvalidOperationException("AUTH_KEY_UNREGISTERED");
        }
    }

    /// <summary>The peer's user id, after checking the sign-in and the peer's access hash.</summary>
    long PeerOf(ServerState server, InputPeer peer)
    {
        EnsureAuthorized(server);
        return peer is InputPeerUser input && server.Users.Any(user => user.Id == input.user_id && user.AccessHash == input.access_hash)
            ? input.user_id
            : throw new InvalidOperationException("PEER_ID_INVALID");
    }

    static ServerAccount AccountOf(ServerState server) =>
        server.Account ?? throw new InvalidOperationException("The stand-in server file has no account; seed it first (see the README).");

    static User ToUser(ServerState server)
    {
        var account = AccountOf(server);
        return new User { id = account.Id, first_name = account.FirstName, username = account.Username };
    }

    static string Digits(string value) => string.Concat(value.Where(char.IsDigit));

    static Message ToMessage(ServerMessage stored)
    {
        MessageMedia? media = null;
        if (stored.Photo is { } photo)
        {
            media = new MessageMediaPhoto
            {
                photo = new Photo { id = photo.Id, sizes = [new PhotoSize { type = "x", w = photo.W, h = photo.H, size = photo.Bytes.Length }] }
            };
        }
        else if (stored.Document is { } document)
        {
            var attributes = new List<DocumentAttribute>();
            if (document.FileName is not null)
            {
                attributes.Add(new DocumentAttributeFilename { file_name = document.FileName });
            }

            if (document.Duration is { } duration)
            {
                attributes.Add(new DocumentAttributeAudio { duration = duration, flags = document.Voice ? DocumentAttributeAudio.Flags.voice : 0 });
            }

            media = new MessageMediaDocument
            {
                document = new Document { id = document.Id, mime_type = document.MimeType, size = document.Size ?? document.Bytes.Length, attributes = attributes.ToArray() }
            };
        }

        return new Message
        {
            id = stored.Id,
            flags = stored.Out ? Message.Flags.out_ : 0,
            date = stored.Date.UtcDateTime,
            message = stored.Text,
            media = media,
            reply_markup = stored.Buttons is { } rows
                ? new ReplyInlineMarkup
                {
                    rows = rows.Select(row => new KeyboardButtonRow
                    {
                        buttons = row.Select(button => new KeyboardButton
                        {
                            text = button.Text,
                            type = button.Url is not null ? new InlineButtonTypeUrl { url = button.Url }
                                : button.Data is not null ? new InlineButtonTypeCallback { data = button.Data } : null
                        }).ToArray()
                    }).ToArray()
                }
                : null
        };
    }
}
