/*
 * Maps the Status text of an auto-print queue row to one of five colour kinds, and then to brushes
 * for the badge background and foreground. Both converters share the same Kind lookup, so a status
 * always shows a matching background and text colour.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DalveTro.ViewModels;

namespace DalveTro.Converters;

/// <summary>The colour family of an auto-print queue row's Status text.</summary>
internal enum AutoPrintStatusKind { Neutral, Working, Done, Warning, Failed }

internal static class AutoPrintStatusColors
{
    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Printed " is Done, while a non-string or
    /// unknown status is Neutral. The cancelled text comes from AutoPrintOrderStatusRow and is
    /// compared lowercased in a guard, because it is not a constant pattern.
    /// </summary>
    public static AutoPrintStatusKind Kind(object? status) => (status as string)?.Trim().ToLowerInvariant() switch
    {
        "printed" => AutoPrintStatusKind.Done,
        "failed" => AutoPrintStatusKind.Failed,
        "skipped" => AutoPrintStatusKind.Warning,
        { } s when s == AutoPrintOrderStatusRow.CancelledStatus.ToLowerInvariant() => AutoPrintStatusKind.Warning,
        "queued" or "downloading" or "printing" => AutoPrintStatusKind.Working,
        _ => AutoPrintStatusKind.Neutral
    };
}

/// <summary>The badge background of a queue row's Status (a pale tint of its colour).</summary>
public sealed class AutoPrintStatusToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Each call creates a new immutable brush from one fixed ARGB value per kind; Neutral and any
    /// unmatched kind share the last value.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => AutoPrintStatusColors.Kind(value) switch
    {
        AutoPrintStatusKind.Done => new ImmutableSolidColorBrush(0xFFE8F7EE),
        AutoPrintStatusKind.Failed => new ImmutableSolidColorBrush(0xFFFDECEC),
        AutoPrintStatusKind.Warning => new ImmutableSolidColorBrush(0xFFFFF4E5),
        AutoPrintStatusKind.Working => new ImmutableSolidColorBrush(0xFFE8F1FD),
        _ => new ImmutableSolidColorBrush(0xFFF2F5F9)
    };

    /// <summary>
    /// One-way only: a binding that tries to write a value back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The dot and text colour of a queue row's Status.</summary>
public sealed class AutoPrintStatusToForegroundConverter : IValueConverter
{
    /// <summary>
    /// Uses the same kinds as the background converter, so each badge pairs its tint with its text
    /// colour.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => AutoPrintStatusColors.Kind(value) switch
    {
        AutoPrintStatusKind.Done => new ImmutableSolidColorBrush(0xFF1E8E3E),
        AutoPrintStatusKind.Failed => new ImmutableSolidColorBrush(0xFFD93026),
        AutoPrintStatusKind.Warning => new ImmutableSolidColorBrush(0xFFB86E00),
        AutoPrintStatusKind.Working => new ImmutableSolidColorBrush(0xFF1A66D6),
        _ => new ImmutableSolidColorBrush(0xFF5C6570)
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
