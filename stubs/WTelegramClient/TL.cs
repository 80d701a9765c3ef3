// Stand-in for the TL types of the WTelegramClient package: only the types and members that
// BotPane's TelegramService uses, in the forms it uses them. Lower-case names follow Telegram's schema.
namespace TL;

public class UpdatesBase
{
}

public abstract class Peer
{
}

public sealed class PeerUser : Peer
{
    public long user_id;
}

public abstract class InputPeer
{
}

public sealed class InputPeerUser(long user_id, long access_hash) : InputPeer
{
    public long user_id = user_id;
    public long access_hash = access_hash;
}

public sealed class User
{
    public long id;
    public long access_hash;
    public string? first_name;
    public string? last_name;
    public string? username;
    public bool bot;
    public bool deleted;

    /// <summary>
    /// Only the username field is read here. The library's MainUsername also falls back to the
    /// first active entry of the user's usernames list when username is null.
    /// </summary>
    public string? MainUsername => username;
    public bool IsBot => bot;
    public bool IsActive => !deleted;
}

public sealed class Dialog
{
    public Peer peer;
    public int unread_count;
}

public sealed class Messages_Dialogs
{
    public Dialog[] Dialogs;
    public Dictionary<long, User> users;
}

public sealed class Messages_MessagesBase
{
    public Message[] Messages;
}

public sealed class Message
{
    [Flags]
    public enum Flags
    {
        out_ = 0x2
    }

    public int id;
    public Flags flags;
    public DateTime date;
    public string? message;
    public MessageMedia? media;
    public ReplyMarkup? reply_markup;
}

public abstract class MessageMedia
{
}

public sealed class MessageMediaPhoto : MessageMedia
{
    public Photo? photo;
}

public sealed class Photo
{
    public long id;
    public PhotoSize[] sizes;
}

public sealed class PhotoSize
{
    public string type;
    public int w;
    public int h;
    public int size;
}

public sealed class MessageMediaDocument : MessageMedia
{
    public Document? document;
}

public sealed class Document
{
    public long id;
    public string? mime_type;
    public long size;
    public DocumentAttribute[]? attributes;
}

public abstract class DocumentAttribute
{
}

public sealed class DocumentAttributeFilename : DocumentAttribute
{
    public string file_name;
}

public sealed class DocumentAttributeAudio : DocumentAttribute
{
    [Flags]
    public enum Flags
    {
        voice = 0x400
    }

    public Flags flags;
    public int duration;
}

public abstract class ReplyMarkup
{
}

public sealed class ReplyInlineMarkup : ReplyMarkup
{
    public KeyboardButtonRow[] rows;
}

public sealed class KeyboardButtonRow
{
    public KeyboardButton[] buttons;
}

public sealed class KeyboardButton
{
    public string text;
    public InlineButtonType? type;
}

public abstract class InlineButtonType
{
}

public sealed class InlineButtonTypeUrl : InlineButtonType
{
    public string url;
}

public sealed class InlineButtonTypeCallback : InlineButtonType
{
    public byte[] data;
}

public abstract class Reaction
{
}

public sealed class ReactionEmoji : Reaction
{
    public string emoticon;
}

public abstract class InputMedia
{
}

public abstract class MessageEntity
{
}

/// <summary>
/// A file read by UploadFileAsync, held by the client until SendMediaAsync sends it.
/// </summary>
public sealed class InputFile
{
    public string name;
    internal byte[] content = [];
}
