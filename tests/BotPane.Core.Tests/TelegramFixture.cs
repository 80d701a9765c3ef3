/*
 * Builds an app root for each test and writes a server JSON file with an account, users, dialogs
 * and messages, then creates a TelegramService over those paths. Tests check what the service
 * changed by reading the file back through Server. Dispose disposes the service and then deletes
 * the whole root.
 */
using System.Text.Json.Nodes;
using BotPane.Core.Storage;
using BotPane.Core.Telegram;

namespace BotPane.Core.Tests;

/// <summary>
/// A temporary app root with the Telegram stand-in's server file seeded beside the session file.
/// </summary>
sealed class TelegramFixture : IDisposable
{
    public TelegramFixture(string? password = null, string messages = "[]", string? users = null, string? dialogs = null)
    {
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "botpane-tests", Guid.NewGuid().ToString("N")));
        // The $$ raw string keeps single braces as literal JSON. The password field is only
        // written when one is given.
        File.WriteAllText(ServerFile, $$"""
            {
              "account": { "id": 500, "first_name": "Ann", "phone": "+1 555 0100"{{(password is null ? "" : $", \"password\": \"{password}\"")}} },
              "users": {{users ?? """[{ "id": 10, "access_hash": 77, "first_name": "Echo", "bot": true }]"""}},
              "dialogs": {{dialogs ?? """[{ "user_id": 10, "unread_count": 3 }]"""}},
              "messages": {{messages}}
            }
            """);
        Service = new TelegramService(Paths);
    }

    public AppPaths Paths { get; }

    public TelegramService Service { get; }

    /// <summary>
    /// Matches the default user and dialog: id 10, access hash 77 and three unread messages.
    /// </summary>
    public static BotChat Echo { get; } = new(10, 77, "Echo", 3);

    public string ServerFile => Path.Combine(Paths.Root, "telegram.server.json");

    /// <summary>
    /// Parsed again on every read, so it shows the file as it is now.
    /// </summary>
    public JsonNode Server => JsonNode.Parse(File.ReadAllText(ServerFile))!;

    public async Task SignInAsync()
    {
        // The password callback returns null, which suits the default account because it has no
        // password.
        await Service.SignInWithQrAsync(_ => { }, () => Task.FromResult<string?>(null));
    }

    public void Dispose()
    {
        Service.Dispose();
        Directory.Delete(Paths.Root, recursive: true);
    }
}
