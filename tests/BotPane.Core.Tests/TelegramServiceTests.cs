/*
 * Runs TelegramService against the server JSON file seeded by TelegramFixture. The tests cover
 * phone and QR sign-in, resuming and backing up the session, listing chats, parsing history and
 * downloading media, sending, reactions, callbacks, deletes and the throttling of updates. Each
 * test builds its own fixture and signs in where it needs to. It then checks either the returned
 * models or the server file, read again through Server after each awaited call.
 */
using System.Text;
using System.Text.Json.Nodes;
using BotPane.Core.Telegram;

namespace BotPane.Core.Tests;

public class TelegramServiceTests
{
    /// <summary>
    /// The default bot chat seeded by the fixture.
    /// </summary>
    static readonly BotChat Echo = TelegramFixture.Echo;

    [Fact]
    public async Task PhoneSignInWalksPhoneCodeAndPassword()
    {
        using var telegram = new TelegramFixture(password: "secret");
        var service = telegram.Service;

        // Each call answers the step named by the previous result: the phone gives
        // verification_code, the code gives password, and the right password gives null, meaning
        // signed in. A wrong code or password throws, and the right value is still accepted
        // afterwards.
        Assert.Equal("verification_code", await service.SignInStepAsync("+1 555 0100"));
        await Assert.ThrowsAnyAsync<Exception>(() => service.SignInStepAsync("00000"));
        // The expected code is read from pending_code in the server file, which exists once the
        // phone step has run.
        Assert.Equal("password", await service.SignInStepAsync((string)telegram.Server["pending_code"]!));
        await Assert.ThrowsAnyAsync<Exception>(() => service.SignInStepAsync("wrong"));
        Assert.Null(await service.SignInStepAsync("secret"));

        Assert.True(service.IsSignedIn);
        Assert.Equal(500, service.UserId);
        Assert.Equal("Ann", service.DisplayName);
        Assert.True(service.HasSession);
    }

    [Fact]
    public async Task QrSignInShowsTheLinkAndAsksForThePassword()
    {
        using var telegram = new TelegramFixture(password: "secret");
        string? link = null;
        var asked = 0;

        // The first callback receives the login link. The second is asked for the password exactly
        // once, because this account has one.
        await telegram.Service.SignInWithQrAsync(url => link = url, () =>
        {
            asked++;
            return Task.FromResult<string?>("secret");
        });

        Assert.StartsWith("tg://login?token=", link);
        Assert.Equal(1, asked);
        Assert.True(telegram.Service.IsSignedIn);
    }

    [Fact]
    public async Task ResumeUsesTheSessionOrItsBackupAndAsksForAPhoneWithoutOne()
    {
        using var telegram = new TelegramFixture();
        // With no session, resume fails and the error names phone_number.
        Assert.False(await telegram.Service.ResumeAsync());
        Assert.Contains("phone_number", telegram.Service.LastResumeError);

        await telegram.SignInAsync();
        telegram.Service.BackupSession();
        // A second service over the same paths resumes from the session left by the first.
        using (var again = new TelegramService(telegram.Paths))
        {
            Assert.True(await again.ResumeAsync());
            Assert.Equal(500, again.UserId);
        }

        // An empty session file makes resume fail as if there were no session. Restoring the
        // backup then lets it succeed and clears LastResumeError.
        File.WriteAllText(telegram.Service.SessionFile, string.Empty);
        using var restored = new TelegramService(telegram.Paths);
        Assert.False(await restored.ResumeAsync());
        Assert.Contains("phone_number", restored.LastResumeError);
        Assert.True(restored.RestoreSessionBackup());
        Assert.True(await restored.ResumeAsync());
        Assert.Null(restored.LastResumeError);
    }

    [Fact]
    public async Task SignOutEndsTheAuthorizationAndResetDropsTheSession()
    {
        using var telegram = new TelegramFixture();
        await telegram.SignInAsync();
        telegram.Service.BackupSession();

        // Sign-out clears the server's authorizations and the local session, but the backup file
        // can still be restored.
        await telegram.Service.SignOutAsync();

        Assert.False(telegram.Service.IsSignedIn);
        Assert.False(telegram.Service.HasSession);
        Assert.Empty(telegram.Server["authorizations"]!.AsArray());
        // The backup of a signed-out session is refused by the server.
        Assert.True(telegram.Service.RestoreSessionBackup());
        Assert.False(await telegram.Service.ResumeAsync());
        // AUTH_KEY marks a refused session, unlike phone_number, which marks a missing one.
        Assert.Contains("AUTH_KEY", telegram.Service.LastResumeError);

        telegram.Service.ResetSession();
        Assert.False(telegram.Service.HasSession);
    }

    [Fact]
    public async Task ChatsAreActiveBotsWithUnreadFirstThenByTitle()
    {
        // Seven users, of which the deleted bot 13 and the non-bot 14 are left out, even though 14
        // has a dialog with five unread. Users with no dialog get zero unread.
        using var telegram = new TelegramFixture(
            users: """
                [{ "id": 10, "access_hash": 77, "first_name": "echo", "bot": true },
                 { "id": 11, "access_hash": 1, "first_name": "Zeta", "last_name": "Bot", "bot": true },
                 { "id": 12, "access_hash": 1, "username": "helper", "bot": true },
                 { "id": 13, "access_hash": 1, "first_name": "Gone", "bot": true, "deleted": true },
                 { "id": 14, "access_hash": 1, "first_name": "Human" },
                 { "id": 15, "access_hash": 1, "bot": true },
                 { "id": 16, "access_hash": 1, "first_name": "Alpha", "bot": true }]
                """,
            dialogs: """[{ "user_id": 11, "unread_count": 2 }, { "user_id": 14, "unread_count": 5 }, { "user_id": 10, "unread_count": 0 }]""");
        await telegram.SignInAsync();

        var chats = await telegram.Service.LoadChatsAsync();

        // Zeta is the only kept bot with unread messages, so it comes first, and its title joins
        // the first and last name.
        Assert.Equal(new BotChat(11, 1, "Zeta Bot", 2), chats[0]);
        // After Zeta the rest are checked in the order Alpha, Bot 15, echo. The nameless bot 15 is
        // titled Bot 15. The @ filter leaves out @helper, whose place in the order is not
        // asserted.
        Assert.Equal(["Alpha", "Bot 15", "echo"], chats.Where(chat => chat.Title[0] != '@').Skip(1).Select(chat => chat.Title));
        Assert.Contains(new BotChat(12, 1, "@helper", 0), chats);
        // Five chats remain: 10, 11, 12, 15 and 16.
        Assert.Equal(5, chats.Count);
    }

    [Fact]
    public async Task HistoryIsOldestFirstWithCodeLinksButtonsAndMedia()
    {
        using var telegram = new TelegramFixture(messages: $$"""
            [{ "id": 3, "peer_id": 10, "text": "Pick", "buttons": [[{ "text": "Site", "url": "https://example.org/s" }, { "text": "Yes", "data": "eWVz" }]] },
             { "id": 1, "peer_id": 10, "out": true, "text": "Here:\n```py\nx=1\n```\nthen ```js\ny\n```" },
             { "id": 2, "peer_id": 10, "text": "Read this\n  https://example.org/a  \nsee https://example.org/b inline" },
             { "id": 4, "peer_id": 10, "text": "  " },
             { "id": 5, "peer_id": 99, "text": "another chat" },
             { "id": 6, "peer_id": 10, "photo": { "id": 60, "w": 2, "h": 2, "bytes": "{{B64("photo")}}" } },
             {{Document(7, "image/png", "a.png")}}, {{Document(8, "application/pdf", "a.pdf")}},
             {{Document(9, "audio/ogg", "v.ogg", ", \"duration\": 75, \"voice\": true")}},
             {{Document(10, "audio/mpeg", "s.mp3", ", \"duration\": 5")}}, {{Document(11, "audio/ogg", "o.ogg")}},
             {{Document(12, "video/mp4", "m.mp4")}}, {{Document(13, "application/zip", "a/b.zip")}}]
            """, users: """[{ "id": 10, "access_hash": 77, "bot": true }, { "id": 99, "access_hash": 9, "bot": true }]""");
        await telegram.SignInAsync();

        var history = await telegram.Service.LoadHistoryAsync(Echo);

        // Ids come back in ascending order although they were seeded as 3, 1, 2. Message 4 is
        // dropped because it holds only whitespace, and message 5 belongs to peer 99.
        Assert.Equal([1, 2, 3, 6, 7, 8, 9, 10, 11, 12, 13], history.Select(message => (int)message.Id));
        var code = history[0];
        Assert.True(code.IsOutgoing);
        Assert.Equal(("py", "x=1"), (code.CodeLanguage, code.CodeSource));
        // Only the first fenced block becomes CodeLanguage and CodeSource and is cut from the
        // text. The second fence stays as plain text.
        Assert.Equal("Here:\n\nthen ```js\ny\n```", code.Text);
        var links = history[1];
        // A line that holds only a URL once trimmed is cut from the text and turned into an action
        // whose text and URL are both that link. A URL inside a sentence stays where it is.
        Assert.Equal("Read this\nsee https://example.org/b inline", links.Text);
        Assert.Equal(new InlineAction("https://example.org/a", "https://example.org/a", null), Assert.Single(links.Actions!));
        var buttons = history[2].Actions!;
        Assert.Equal(("Site", "https://example.org/s"), (buttons[0].Text, buttons[0].Url));
        // The server file stores callback data as base64, and the action carries the decoded
        // bytes.
        Assert.Equal(("Yes", "yes"), (buttons[1].Text, Encoding.UTF8.GetString(buttons[1].Data!)));

        // From index 3 on, the messages are the media ones, ids 6 to 13.
        var media = history.Skip(3).Select(message => message.Media!).ToList();
        // The photo field gives Photo, and a MIME type gives the other kinds. Ogg audio is Voice
        // only when the voice flag is set; otherwise it is Audio, like mp3.
        Assert.Equal(
            [MediaKind.Photo, MediaKind.Image, MediaKind.Pdf, MediaKind.Voice, MediaKind.Audio, MediaKind.Audio, MediaKind.Video, MediaKind.File],
            media.Select(item => item.Kind));
        Assert.All(media, item => Assert.True(File.Exists(item.LocalPath)));
        Assert.Equal("photo", File.ReadAllText(media[0].LocalPath!));
        // Each document's bytes are the base64 of its own file name, so the downloaded pdf reads
        // back as a.pdf.
        Assert.Equal("a.pdf", File.ReadAllText(media[2].LocalPath!));
        // A voice duration of 75 seconds is shown as minutes and seconds, 1:15.
        Assert.Equal("1:15", media[3].Summary);
        // The saved name is the id, an underscore and then the file name with its slash turned
        // into an underscore: 13 with a/b.zip gives 13_a_b.zip.
        Assert.EndsWith("13_a_b.zip", media[7].LocalPath);
    }

    [Fact]
    public async Task HistoryDownloadsAtMostTenFilesAndNoneOver25MiB()
    {
        // Eleven small photos, plus one video a byte over and one exactly at 25 MiB, since 25 ×
        // 1024 × 1024 = 26214400.
        var photos = Enumerable.Range(1, 11).Select(id => $$"""{ "id": {{id}}, "peer_id": 10, "photo": { "id": {{id}}, "bytes": "{{B64("p")}}" } }""");
        var big = $$"""{ "id": 20, "peer_id": 10, "document": { "id": 20, "mime_type": "video/mp4", "size": 26214401, "bytes": "{{B64("v")}}" } }""";
        var limit = $$"""{ "id": 21, "peer_id": 10, "document": { "id": 21, "mime_type": "video/mp4", "size": 26214400, "bytes": "{{B64("v")}}" } }""";
        using var telegram = new TelegramFixture(messages: $"[{big}, {limit}, {string.Join(", ", photos)}]");
        await telegram.SignInAsync();

        var media = (await telegram.Service.LoadHistoryAsync(Echo)).Select(message => message.Media!).ToList();

        // Sorted by id, photos 1 to 11 come first. Ten are downloaded and the eleventh has no
        // local path, which is the cap of ten.
        Assert.All(media.Take(10), item => Assert.NotNull(item.LocalPath));
        Assert.Equal((MediaKind.Photo, null), (media[10].Kind, media[10].LocalPath));
        Assert.Null(media[11].LocalPath);
        // Message 20 is one byte over the limit, so it is not fetched but keeps its size, and its
        // summary reads 25 MB.
        Assert.Equal(26214401, media[11].Size);
        Assert.Equal("25 MB", media[11].Summary);
        // Message 21 is exactly at the limit and still has no local path, because the ten
        // downloads are already used by then.
        Assert.Null(media[12].LocalPath);
    }

    [Fact]
    public async Task SendTrimsTextSkipsBlankTextAndCarriesTheReply()
    {
        using var telegram = new TelegramFixture(messages: """[{ "id": 4, "peer_id": 10, "text": "hello" }]""");
        await telegram.SignInAsync();

        // Whitespace-only text sends nothing, so only one message joins the seeded one.
        await telegram.Service.SendMessageAsync(Echo, " \n ");
        await telegram.Service.SendMessageAsync(Echo, "  hi there \n", replyTo: 4);

        var messages = telegram.Server["messages"]!.AsArray();
        Assert.Equal(2, messages.Count);
        // The text is trimmed, reply_to carries the given id and out marks the message as
        // outgoing.
        Assert.Equal(("hi there", 4, true), ((string)messages[1]!["text"]!, (int)messages[1]!["reply_to"]!, (bool)messages[1]!["out"]!));
    }

    [Fact]
    public async Task SendFileTakesItsMimeTypeFromTheExtension()
    {
        using var telegram = new TelegramFixture();
        await telegram.SignInAsync();
        var pdf = Path.Combine(telegram.Paths.Root, "Report.PDF");
        var other = Path.Combine(telegram.Paths.Root, "data.bin");
        File.WriteAllText(pdf, "%PDF");
        File.WriteAllText(other, "raw");

        // The extension is matched without regard to case, so .PDF gives application/pdf and the
        // file name keeps its case. The unknown .bin falls back to application/octet-stream, and a
        // null caption becomes empty text.
        await telegram.Service.SendFileAsync(Echo, pdf, "the report");
        await telegram.Service.SendFileAsync(Echo, other, null!, replyTo: 1);

        var messages = telegram.Server["messages"]!.AsArray();
        Assert.Equal(("the report", "application/pdf", "Report.PDF"), ((string)messages[0]!["text"]!, (string)messages[0]!["document"]!["mime_type"]!, (string)messages[0]!["document"]!["file_name"]!));
        Assert.Equal(("", "application/octet-stream"), ((string)messages[1]!["text"]!, (string)messages[1]!["document"]!["mime_type"]!));
    }

    [Fact]
    public async Task ReactionCallbackMarkReadAndDeleteReachTheServer()
    {
        using var telegram = new TelegramFixture(messages: """[{ "id": 1, "peer_id": 10, "text": "Pick", "buttons": [[{ "text": "Yes", "data": "eWVz" }]] }]""");
        await telegram.SignInAsync();
        var service = telegram.Service;

        await service.SendReactionAsync(Echo, 1, "👍");
        await service.AnswerInlineAsync(Echo, 1, Encoding.UTF8.GetBytes("yes"));
        await service.MarkReadAsync(Echo);
        var server = telegram.Server;
        Assert.Equal("👍", (string)server["messages"]![0]!["reactions"]![0]!);
        // The answered callback reaches the server as the same base64 that the button was seeded
        // with.
        Assert.Equal((1, "eWVz"), ((int)server["callbacks"]![0]!["msg_id"]!, (string)server["callbacks"]![0]!["data"]!));
        // Marking the chat read zeroes the dialog's unread count.
        Assert.Equal(0, (int)server["dialogs"]![0]!["unread_count"]!);

        await service.DeleteMessageAsync(Echo, 1);
        Assert.Empty(telegram.Server["messages"]!.AsArray());
    }

    [Fact]
    public async Task CallsWithoutAClientThrowExceptMarkRead()
    {
        using var telegram = new TelegramFixture();

        // Before sign-in, MarkReadAsync returns quietly, while the other calls throw
        // InvalidOperationException.
        await telegram.Service.MarkReadAsync(Echo);

        await Assert.ThrowsAsync<InvalidOperationException>(() => telegram.Service.LoadChatsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => telegram.Service.SendMessageAsync(Echo, "hi"));
    }

    [Fact]
    public async Task UpdatesWithinOneSecondOfTheLastAreDropped()
    {
        using var telegram = new TelegramFixture();
        await telegram.SignInAsync();
        var raised = 0;
        // Each send makes the server raise Updated, but an update within one second of the last is
        // not passed on.
        telegram.Service.Updated += () => raised++;

        await telegram.Service.SendMessageAsync(Echo, "one");
        await telegram.Service.SendMessageAsync(Echo, "two");
        Assert.Equal(1, raised);

        // Waiting 1.1 seconds leaves the window, so the third send raises again. This delay sets
        // how long the test takes.
        await Task.Delay(1100);
        await telegram.Service.SendMessageAsync(Echo, "three");
        Assert.Equal(2, raised);
    }

    /// <summary>
    /// Encodes text as UTF-8 and then as base64, the form the server file uses for file and
    /// callback bytes.
    /// </summary>
    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// One message JSON for peer 10 whose document bytes are the file name itself, so a download
    /// can be checked by reading the name back. The extra text is inserted inside the document
    /// object.
    /// </summary>
    static string Document(int id, string mime, string name, string extra = "") =>
        $$"""{ "id": {{id}}, "peer_id": 10, "document": { "id": {{id}}, "mime_type": "{{mime}}", "file_name": "{{name}}", "bytes": "{{B64(name)}}"{{extra}} } }""";
}
