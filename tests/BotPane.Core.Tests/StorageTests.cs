/*
 * Covers the JSON settings store, the scale clamp on AppSettings and the folder layout built by
 * AppPaths. Each test works under its own randomly named folder in the temp directory. xUnit
 * creates a new instance for each test, so Dispose removes that folder after every test.
 */
using BotPane.Core.Models;
using BotPane.Core.Storage;
using BotPane.Core.Telegram;

namespace BotPane.Core.Tests;

public class StorageTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests from sharing files. Nothing is created here, so
    /// each test creates the folder itself or through the code it calls.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "botpane-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The scale test never creates the folder, and Directory.Delete throws on a missing path.
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void SaveWritesCamelCaseStringEnumsWithoutNullsAndReplacesTheFile()
    {
        var path = Path.Combine(_root, "nested", "settings.json");
        JsonStore.Save(path, new AppSettings { Theme = "old" });
        // The second save writes an anonymous object of another shape. The expected text then
        // shows that the file was fully replaced with no leftover theme, that the null property
        // was omitted and that the enum was written by name.
        JsonStore.Save(path, new { SelectedChatTitle = "Echo", UpdateFeedUrl = (string?)null, Kind = MediaKind.Voice });

        // Line endings are normalised so the indented text matches on any platform.
        Assert.Equal("{\n  \"selectedChatTitle\": \"Echo\",\n  \"kind\": \"Voice\"\n}", File.ReadAllText(path).ReplaceLineEndings("\n"));
        Assert.False(File.Exists(path + ".tmp"));
        // The factory's value holds Photo, yet Voice comes back, so the file itself was parsed
        // rather than the fallback returned.
        Assert.Equal(MediaKind.Voice, JsonStore.Load(path, () => new { Kind = MediaKind.Photo }).Kind);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void LoadFallsBackOnAMissingBrokenOrNullFile(string? content)
    {
        var path = Path.Combine(_root, "settings.json");
        Directory.CreateDirectory(_root);
        // A null case leaves no file, which tests the missing-file path.
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }

        Assert.Equal("fallback", JsonStore.Load(path, () => new AppSettings { Theme = "fallback" }).Theme);
    }

    [Theory]
    [InlineData(0, 1.0)]
    [InlineData(2.0, 1.0)]
    [InlineData(0.8, 0.8)]
    [InlineData(1.6, 1.6)]
    public void ClampedScaleResetsValuesOutsideTheRange(double stored, double expected)
    {
        // Traced through the cases, 0 and 2.0 fall back to 1.0, while 0.8 and 1.6 are kept as
        // stored.
        Assert.Equal(expected, new AppSettings { MessageScale = stored }.ClampedScale);
    }

    [Fact]
    public void PathsCreateRootAndLogsAndShareTheSessionFileWithTelegram()
    {
        var paths = new AppPaths(_root);

        Assert.True(Directory.Exists(paths.LogsDirectory));
        // Logs are created up front and media is not.
        Assert.False(Directory.Exists(paths.MediaDirectory));
        Assert.Equal(new TelegramService(paths).SessionFile, paths.TelegramSessionFile);
        Assert.Equal(Path.Combine(_root, "settings.json"), paths.SettingsFile);
    }
}
