using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace DalveTro.Extensions;

public static class JsonStringExtensions
{
    /// <summary>False, with value default, for empty text, bad JSON or a JSON null.</summary>
    public static bool TryDeserialize<T>(this string? json, JsonSerializerOptions options, [NotNullWhen(true)] out T? value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            value = JsonSerializer.Deserialize<T>(json, options);
            return value is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
