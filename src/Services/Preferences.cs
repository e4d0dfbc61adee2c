using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalveTro.Services;

/// <summary>
/// The user's stored settings: one JSON object of keys and values in the app-data folder.
/// Safe to use from any thread; every Set writes the file.
/// </summary>
public static class Preferences
{
    private static readonly object Sync = new();
    private static JsonObject? _values;

    public static string FilePath => Path.Combine(Global.BaseAppDataDir, "preferences.json");

    public static T Get<T>(string key, T defaultValue)
    {
        lock (Sync)
        {
            if (!Values.TryGetPropertyValue(key, out var node) || node is null)
                return defaultValue;

            try
            {
                return node.Deserialize<T>() ?? defaultValue;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                return defaultValue;
            }
        }
    }

    public static void Set<T>(string key, T value)
    {
        lock (Sync)
        {
            Values[key] = JsonSerializer.SerializeToNode(value);
            Directory.CreateDirectory(Global.BaseAppDataDir);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, Values.ToJsonString());
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    private static JsonObject Values => _values ??= Load();

    private static JsonObject Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject stored)
                return stored;
        }
        catch (JsonException)
        {
            // A damaged file starts the settings afresh rather than stopping the program.
        }

        return new JsonObject();
    }
}
