using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalveTro.Converters;

/// <summary>
/// Reads a flag that the API sends as a JSON bool, a number (0/1) or a string
/// ("true"/"false", "1"/"0", "Y"/"N", "yes"/"no"); writes a JSON bool.
/// </summary>
public class BoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False or JsonTokenType.Null => false,
            JsonTokenType.Number => reader.TryGetInt64(out var number) ? number != 0 : reader.GetDouble() != 0,
            JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() is "true" or "1" or "y" or "yes",
            _ => throw new JsonException($"Cannot read {reader.TokenType} as a bool.")
        };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value);
}
