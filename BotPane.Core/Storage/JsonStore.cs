/*
 * Reads and writes JSON files with one shared set of serializer options: indented output,
 * camelCase names, enums as strings and null properties omitted. Load never throws, and Save
 * writes to a side file before it replaces the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BotPane.Core.Storage;

public static class JsonStore
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The fallback is called for a missing file, a file that deserializes to null, and any read or
    /// parse exception, so a corrupt settings file silently becomes defaults.
    /// </summary>
    public static T Load<T>(string path, Func<T> fallback)
    {
        try
        {
            if (!File.Exists(path))
            {
                return fallback();
            }

            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            return value ?? fallback();
        }
        catch (Exception)
        {
            return fallback();
        }
    }

    public static void Save<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The whole text is serialized and written to the .tmp file before the existing file is
        // touched, so a failure while writing leaves the previous file in place.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(temp, path);
    }
}
