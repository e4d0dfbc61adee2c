using System.Globalization;

namespace DalveTro.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Reads a roster's "Updated" cell, written as yyyy-MM-ddTHH:mm:ss+hh:mm; a blank or unreadable
    /// cell gives null.
    /// </summary>
    public static DateTimeOffset? ParseUpdatedTimestampOrNull(this string? value) =>
        DateTimeOffset.TryParse(value?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
}
